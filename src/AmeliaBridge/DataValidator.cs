/*
 * Reports missing parameter values. Each Check overload tests one nullable value; when it is
 * absent, it logs an MU_ERR_MUDMValueNotDefined error through the diagnostics given to the
 * constructor, tagged with the current Description and the parameter name, and returns false. Set
 * Description before checking, since each error reads it at that moment.
 */
using System;
using LANNOLOR.Mike1D.Generic;
namespace LANNOLOR.Mike1D.AmeliaBridge
{
  class DataValidator
  {
    public class Checker
    {
      private IDiagnostics _diagnostics;
      /// <summary>
      /// Null until Description is set, so errors logged before then carry no description.
      /// </summary>
      private string _description;
      public Checker(IDiagnostics diagnostics)
      {
        _diagnostics = diagnostics;
      }

      public string Description
      {
        get { return _description; }
        set { _description = value; }
      }

      /// <summary>
      /// Any present value passes, including zero or NaN.
      /// </summary>
      public bool Check(double? parameter, string parameterName)
      {
        if (!parameter.HasValue)
        {
          _diagnostics.Error(new DiagnosticItemID("MU_ERR_MUDMValueNotDefined", _description, parameterName));
          return false;
        }
        return true;
      }

      public bool Check(int? parameter, string parameterName)
      {
        if (!parameter.HasValue)
        {
          _diagnostics.Error(new DiagnosticItemID("MU_ERR_MUDMValueNotDefined", _description, parameterName));
          return false;
        }
        return true;
      }

      /// <summary>
      /// Only null is reported; an empty string counts as defined.
      /// </summary>
      public bool Check(string parameter, string parameterName)
      {
        if (parameter == null)
        {
          _diagnostics.Error(new DiagnosticItemID("MU_ERR_MUDMValueNotDefined", _description, parameterName));
          return false;
        }
        return true;
      }

      public bool Check(DateTime? parameter, string parameterName)
      {
        if (!parameter.HasValue)
        {
          _diagnostics.Error(new DiagnosticItemID("MU_ERR_MUDMValueNotDefined", _description, parameterName));
          return false;
        }
        return true;
      }
    }
  }

}
