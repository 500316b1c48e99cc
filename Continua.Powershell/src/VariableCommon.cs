/*
 * Provides static helpers shared by the variable cmdlets. One creates a configuration variable
 * only when no variable of the same name exists. One selects variables from a list by object, by
 * wildcard name or by a comma-separated list of names. Another builds a VariableDTO with a parsed
 * element type. Progress and errors go to an optional log writer, an optional cmdlet, or both.
 */
using Continua.Common.Expressions;
using Continua.DTO;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Variables.Common.DataTransferObjects;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Security;

namespace Continua.Powershell
{
    #region Common Methods
    public static class VariableCommon
    {
        /// <summary>
        /// Returns the added variable, or null either when the name is already taken or when any
        /// exception occurs. Callers therefore cannot tell those two cases apart from the return
        /// value alone.
        /// </summary>
        public static ConfigurationVariableDTO CreateConfigVariable(IConfigurationService service, ConfigurationVariableDTO configVar, ConfigurationDTO config, StreamWriter log = null, Cmdlet cmdlet = null)
        {
            try
            {
                // The configuration is reloaded by Id so that the duplicate check runs against the
                // service's current variable list. The caller's object only supplies the Id.
                config = service.GetConfigurationById(config.Id, false, false, false);
                // Names are compared exactly and with case sensitivity, so "Var" and "var" count
                // as different variables.
                if (config.Variables.FirstOrDefault(x => x.Name == configVar.Name) != null)
                {
                    if (log != null)
                    {
                        log.WriteLine(string.Format("Variable '{0}' was not created for Config '{1}' as a Variable with the same name already exists", configVar.Name, config.Name));
                    }
                    if (cmdlet != null)
                    {
                        cmdlet.WriteVerbose(string.Format("Variable '{0}' was not created for Config '{1}' as a Variable with the same name already exists", configVar.Name, config.Name));
                    }
                    return null;
                }
                // The result from the service replaces configVar, so the messages and the return
                // value use what the service created.
                configVar = service.AddConfigurationVariable(configVar, config.Id, config.Name);
                if (log != null)
                {
                    log.WriteLine(string.Format("Variable '{0}' was created for Config '{1}'", configVar.Name, config.Name));
                }
                if (cmdlet != null)
                {
                    cmdlet.WriteVerbose(string.Format("Variable '{0}' was created for Config '{1}'", configVar.Name, config.Name));
                }
                return configVar;
            }
            catch (Exception e)
            {
                if (log != null)
                {
                    log.WriteLine(string.Format("Variable '{0}' could not be created for Config '{1}'. the following error occurred: {2}", configVar.Name, config.Name, e));
                }
                if (cmdlet != null)
                {
                    ErrorRecord err = new ErrorRecord(e, "-1", ErrorCategory.InvalidOperation, null);
                    cmdlet.WriteError(err);
                }
                return null;
            }
        }

        /// <summary>
        /// Combines up to three selectors into a single list in this order: the object matched by
        /// Id, wildcard matches on variableName, and the names in variableList. Contains checks
        /// keep a variable from being added twice.
        /// </summary>
        public static List<VariableDTO> GetMatchingVariables(Cmdlet cmdlet, List<VariableDTO> variables, VariableDTO variable = null, string variableName = null, string variableList = null, bool ignoreFailures = false)
        {
            List<VariableDTO> selectedVariables = new List<VariableDTO>();
            if (variable != null)
            {
                // Matching is by Id, and the element from the variables list is added, not the
                // object that was passed in.
                VariableDTO vari = variables.Find(x => x.Id == variable.Id);
                if (vari != null)
                {
                    selectedVariables.Add(vari);
                }
                else if (ignoreFailures)
                {
                    cmdlet.WriteWarning(String.Format("Could not find variable '{0}'", variable.Name));
                }
                else
                {
                    throw new ContinuaCmdletException(String.Format("Could not find variable '{0}'", variable.Name));
                }
            }
            if (!string.IsNullOrEmpty(variableName))
            {
                WildcardPattern namePattern = new WildcardPattern(variableName, WildcardOptions.IgnoreCase);
                // Matching ignores case, so "Build*" selects both "BuildNumber" and "buildPath".
                // Variables already selected by Id are skipped.
                selectedVariables.AddRange(variables.Where(vari =>
                                                               !selectedVariables.Contains(vari) &&
                                                               namePattern.IsMatch(vari.Name)));
            }
            if (!string.IsNullOrEmpty(variableList))
            {
                // Splitting "A, B,,C" gives "A", " B" and "C". Blank entries are dropped, and
                // whitespace is trimmed at lookup time.
                List<string> names = variableList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (names != null)
                {
                    names.ForEach((name) =>
                                  {
                                      try
                                      {
                                          if (name != null)
                                          {
                                              // This finds the first variable whose name equals
                                              // the trimmed entry, ignoring case.
                                              VariableDTO vari = variables.FirstOrDefault(x => string.Compare(x.Name, name.Trim(), true) == 0);
                                              if (!selectedVariables.Contains(vari) && vari != null)
                                              {
                                                  selectedVariables.Add(vari);
                                              }
                                              if (vari == null)
                                              {
                                                  // With ignoreFailures a missing name becomes a
                                                  // warning and the remaining names are still looked
                                                  // up. Otherwise the first missing name stops the
                                                  // whole list.
                                                  if (ignoreFailures)
                                                  {
                                                      cmdlet.WriteWarning(String.Format("Could not find variable '{0}'", name.Trim()));
                                                  }
                                                  else
                                                  {
                                                      throw new ContinuaCmdletException(String.Format("Could not find variable '{0}'", name.Trim()));
                                                  }
                                              }
                                          }
                                      }
                                      catch
                                      {
                                          // A bare throw rethrows the same exception, including
                                          // the ContinuaCmdletException raised just above for a
                                          // missing name.
                                          if (ignoreFailures)
                                          {
                                              cmdlet.WriteWarning(String.Format("Could not find variable '{0}'", name.Trim()));
                                          }
                                          else
                                          {
                                              throw;
                                          }
                                      }
                                  });
                }
            }
            return selectedVariables;
        }

        /// <summary>
        /// The variable is always created as non-dynamic, not read-only and not secret.
        /// </summary>
        public static VariableDTO GetVariable(Cmdlet cmdlet, string name, string description, string value, string type)
        {
            ElementType elementType = GetElementType(cmdlet, type);
            return new VariableDTO(name, description, value, elementType, isDynamic: false, isReadOnly: false, isSecret: false);
        }

        /// <summary>
        /// Parsing ignores case. An empty or null type returns default(ElementType) silently. An
        /// unparseable type gives a warning and returns the same default, because TryParse sets the
        /// out value to default when it fails. Numeric strings also parse, even when they do not
        /// match a named value.
        /// </summary>
        public static ElementType GetElementType(Cmdlet cmdlet, string type)
        {
            ElementType elementType = default(ElementType);
            if (!string.IsNullOrEmpty(type) && !Enum.TryParse(type, true, out elementType))
            {
                cmdlet.WriteWarning("Invalid Type specified, defaulting to 'Expression'.");
            }
            return elementType;
        }
    }
    #endregion
}
