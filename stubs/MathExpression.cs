// Stand-in for the engine's expression library (LANNOLOR.Math.Expression): plain expression nodes
// that hold what they are built from. Nothing is evaluated.

namespace LANNOLOR.Math.Expression
{
    public interface IExpression
    {
    }

    public interface IExpression<T> : IExpression
    {
    }

    // A constant node: holds its value.
    public class ConstantExpression<T> : IExpression<T>
    {
        public ConstantExpression(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    // A function call node: holds the function name and its arguments. It is a double-valued
    // node because the callers use a function result as IExpression<double>.
    public class FunctionExpression : IExpression<double>
    {
        public FunctionExpression(string name, IExpression[] arguments)
        {
            Name = name;
            Arguments = arguments;
        }

        public string Name { get; }

        public IExpression[] Arguments { get; }
    }

    // A binary operator node: holds the operator name and both operands.
    public class OperatorExpression<T> : IExpression<T>
    {
        public OperatorExpression(string op, IExpression left, IExpression right)
        {
            Operator = op;
            Left = left;
            Right = right;
        }

        public string Operator { get; }

        public IExpression Left { get; }

        public IExpression Right { get; }
    }

    public class ExpressionFactory
    {
        public IExpression<T> CreateConstant<T>(T value)
        {
            return new ConstantExpression<T>(value);
        }

        public IExpression CreateFunction(string name, params IExpression[] args)
        {
            return new FunctionExpression(name, args);
        }
    }

    public static class Operations
    {
        public static class DoubleOp
        {
            public static IExpression<double> Sub(IExpression<double> a, IExpression<double> b)
            {
                return new OperatorExpression<double>("Sub", a, b);
            }

            public static IExpression<bool> Greater(IExpression<double> a, IExpression<double> b)
            {
                return new OperatorExpression<bool>("Greater", a, b);
            }
        }
    }
}
