// Stand-in for the engine's control module setup model (LANNOLOR.Mike1D.ControlModule): plain holders
// for state machines, actions, sensors and tables, plus the lookups the bridge relies on
// (GetOrCreateAction, GetOrCreateSensor, CreateUniqueId, the controllable structure dictionary).

using System;
using System.Collections.Generic;
using LANNOLOR.Math.Expression;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.StructureModule;

namespace LANNOLOR.Mike1D.ControlModule
{
    public enum ActionTypes
    {
        CreateUseQPointAction,
        PID,
        PIDSetOperatorAction,
        SimpleSetAction,
        SimpleSetOperatorAction,
    }

    public enum SensorLocationType
    {
        ByQuantity,
        DateTime,
        GlobalLocation,
        HeadUpstreamOfPump,
        NodeWithId,
        Structure,
        StructureReachWithId,
        StructureWithId,
        TimeSpan,
        Unknown,
    }

    public interface IAction
    {
        string Id { get; }

        ActionTypes Type { get; }
    }

    public class ActionExpression
    {
        public IExpression<double> Evaluator { get; set; }

        public string Expression { get; set; }
    }

    public class ActionSet : IAction
    {
        public ActionSet(string id, ActionTypes type)
        {
            Id = id;
            Type = type;
        }

        public string Id { get; }

        public ActionTypes Type { get; }

        public ActionExpression ValueExpression { get; set; } = new ActionExpression();
    }

    public class ActionWith2Setters : ActionSet
    {
        public ActionWith2Setters(string id, ActionTypes type)
            : base(id, type)
        {
        }

        public ActionExpression ValueExpression2 { get; set; } = new ActionExpression();
    }

    public class ActionPID : IAction
    {
        public ActionPID(string id, ActionTypes type)
        {
            Id = id;
            Type = type;
        }

        public string Id { get; }

        public ActionTypes Type { get; }

        public TimeSpan DerivationPeriod { get; set; }

        public TimeSpan IntegrationPeriod { get; set; }

        public double ProportionalityFactor { get; set; }

        public ActionExpression ReferenceExpression { get; set; } = new ActionExpression();

        public ActionExpression RegulatedExpression { get; set; } = new ActionExpression();

        public double WeightTimeStep1 { get; set; }

        public double WeightTimeStep2 { get; set; }

        public double WeightTimeStep3 { get; set; }
    }

    public class ActionTargetDescription
    {
        public string TargetControl { get; set; }

        public string TargetId { get; set; }
    }

    public class SensorDescription
    {
        public ILocation Location { get; set; }

        public string LocationId { get; set; }

        public SensorLocationType LocationType { get; set; }

        public Quantity Quantity { get; set; }
    }

    public interface ISensor
    {
        string Id { get; }
    }

    public interface ISensor<T> : ISensor, IExpression<T>
    {
    }

    public class Sensor<T> : ISensor<T>
    {
        public Sensor(string id, SensorLocationType locationType, Quantity quantity)
        {
            Id = id;
            LocationType = locationType;
            Quantity = quantity;
        }

        public string Id { get; }

        public SensorLocationType LocationType { get; }

        public Quantity Quantity { get; }
    }

    public class State
    {
        public State(IAction action)
        {
            Action = action;
        }

        public IAction Action { get; }

        public TimeSpan BlockTime { get; set; }

        public int StrategyId { get; set; }

        public bool UseBlockTimeStep { get; set; }
    }

    public class LogicalCondition
    {
        public LogicalCondition()
        {
        }

        public LogicalCondition(string condition)
        {
            Condition = condition;
        }

        // The condition text as given (not parsed).
        public string Condition { get; set; }

        // Expressions appended with Add, in order.
        public List<IExpression<bool>> Expressions { get; } = new List<IExpression<bool>>();

        public void Add(IExpression<bool> expression, ExpressionFactory factory)
        {
            Expressions.Add(expression);
        }
    }

    public class StateTransitionTable
    {
        // Rows in the order added; a null condition is a row that always applies.
        public List<(LogicalCondition Condition, State FinalState)> Transitions { get; } = new List<(LogicalCondition Condition, State FinalState)>();

        public void Add(LogicalCondition condition, State finalState)
        {
            Transitions.Add((condition, finalState));
        }
    }

    public class ControlStateMachine
    {
        public ControlStateMachine()
        {
        }

        public ControlStateMachine(bool flag)
        {
            Flag = flag;
        }

        // The constructor's flag, kept as given (its meaning belongs to the engine).
        public bool Flag { get; }

        public List<IAction> Actions { get; } = new List<IAction>();

        public List<State> States { get; } = new List<State>();

        public StateTransitionTable GlobalStateTransitionTable { get; private set; }

        // Returns the action with this id, or creates one of the class the type calls for and
        // adds it to Actions.
        public IAction GetOrCreateAction(string id, ActionTypes type)
        {
            IAction action = Actions.Find(a => a.Id == id);
            if (action != null)
            {
                return action;
            }

            switch (type)
            {
                case ActionTypes.PID:
                case ActionTypes.PIDSetOperatorAction:
                    action = new ActionPID(id, type);
                    break;
                case ActionTypes.SimpleSetOperatorAction:
                    action = new ActionWith2Setters(id, type);
                    break;
                default:
                    // SimpleSetAction and CreateUseQPointAction
                    action = new ActionSet(id, type);
                    break;
            }
            Actions.Add(action);
            return action;
        }

        public State CreateState(IAction action)
        {
            var state = new State(action);
            States.Add(state);
            return state;
        }

        public void SetGlobalStateTransitionTable(StateTransitionTable table)
        {
            GlobalStateTransitionTable = table;
        }
    }

    public class TableInfos
    {
        private readonly Dictionary<string, object> _tables = new Dictionary<string, object>();

        // The tables by id (XYTable or DateTimeYTable).
        public IReadOnlyDictionary<string, object> Tables => _tables;

        // Throws when the id is already used.
        public void Add(string id, object table)
        {
            _tables.Add(id, table);
        }

        // baseId itself when free, otherwise baseId followed by the first free counter (1, 2, ...).
        public string CreateUniqueId(string baseId)
        {
            if (!_tables.ContainsKey(baseId))
            {
                return baseId;
            }
            int counter = 1;
            while (_tables.ContainsKey(baseId + counter))
            {
                counter++;
            }
            return baseId + counter;
        }
    }

    public class ControlData
    {
        private readonly List<ISensor> _sensors = new List<ISensor>();
        private readonly Dictionary<string, ISensor> _sensorsById = new Dictionary<string, ISensor>();

        public IDictionary<string, ActionTargetDescription> ActionTargetDescriptions { get; } = new Dictionary<string, ActionTargetDescription>();

        public List<ControlStateMachine> ControlStateMachines { get; } = new List<ControlStateMachine>();

        public ExpressionFactory ExpressionFactory { get; } = new ExpressionFactory();

        public IDictionary<string, SensorDescription> SensorDescriptions { get; } = new Dictionary<string, SensorDescription>();

        // Sensors in creation order.
        public IEnumerable<ISensor> Sensors => _sensors;

        public TableInfos TableInfos { get; } = new TableInfos();

        // Returns the sensor already made for this id (the cast throws if it was made with another
        // value type), or creates and registers a new one.
        public ISensor<T> GetOrCreateSensor<T>(string id, SensorLocationType locationType, Quantity quantity = null)
        {
            if (_sensorsById.TryGetValue(id, out ISensor existing))
            {
                return (ISensor<T>)existing;
            }
            var sensor = new Sensor<T>(id, locationType, quantity);
            _sensorsById.Add(id, sensor);
            _sensors.Add(sensor);
            return sensor;
        }
    }

    public static class Mike1DControlDataFactory
    {
        // Maps structure ID to structure for every structure that is controllable.
        public static Dictionary<string, IControllable> CreateControllableStructureDictionary(StructureCollection structures, object arg)
        {
            var dictionary = new Dictionary<string, IControllable>();
            foreach (IStructure structure in structures.Structures)
            {
                if (structure is IControllable controllable)
                {
                    dictionary[structure.ID] = controllable;
                }
            }
            return dictionary;
        }
    }
}
