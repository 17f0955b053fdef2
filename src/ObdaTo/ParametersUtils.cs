/*
 * Reads, writes and creates Revit element parameters. Reads turn each parameter into a plain .NET
 * value according to its storage type. The description-based methods find a shared parameter on an
 * element's type by both name and GUID before reading or writing it. Adding shared parameters
 * points the application at a temporary shared parameter file and creates definitions in a fixed
 * group. It binds them as type parameters to each supplied category that allows bound parameters,
 * then restores the previous file setting and deletes the temporary files. The writers use a
 * SubTransaction, so callers need a transaction already open, while the adders start their own
 * only when the document is not already modifiable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using ObdaTo.Models;

namespace ObdaTo
{
    /// <summary>
    /// Provides common element parameter operations
    /// </summary>
    internal static class ParametersUtils
    {
        #region Parameters

        /// <summary>
        /// Gets all type parameters names
        /// </summary>
        /// <param name="element">The element</param>
        /// <returns>Type parameter names</returns>
        public static IEnumerable<string> GetTypeParametersNames(Element element)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element) + " is null");
            }

            var names = new List<string>();
            // An element with no type makes GetElement return null here, so an empty list is
            // returned rather than an error.
            var elementType = element.Document.GetElement(element.GetTypeId());
            if (elementType == null) return names;

            foreach (Parameter p in elementType.ParametersMap)
            {
                // Parameters without a definition and those storing element ids are skipped, and a
                // name already listed is not added again, so two parameters sharing a name appear
                // once.
                if (p.Definition != null && p.StorageType != StorageType.ElementId && !names.Contains(p.Definition.Name))
                {
                    names.Add(p.Definition.Name);
                }
            }

            return names;
        }

        /// <summary>
        /// Gets all instance parameters names of element
        /// </summary>
        /// <param name="element">The element</param>
        /// <returns>Element parameter names</returns>
        public static IEnumerable<string> GetInstanceParametersNames(Element element)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element) + " is null");
            }

            var names = new List<string>();

            // Same filter as for type parameters, but applied to the instance's own parameters
            // rather than its type's.
            foreach (Parameter p in element.ParametersMap)
            {
                if (p.Definition != null && p.StorageType != StorageType.ElementId && !names.Contains(p.Definition.Name))
                {
                    names.Add(p.Definition.Name);
                }
            }

            return names;
        }

        /// <summary>
        /// Gets parameter value
        /// </summary>
        /// <param name="element">The element</param>
        /// <param name="parameter">The parameter</param>
        /// <param name="convertToProjectUnits">Convert to project units</param>
        /// <returns>Value of this parameter</returns>
        public static object GetParameterValue(Element element, Parameter parameter, bool convertToProjectUnits = false)
        {
            // A null parameter gives null, and any exception raised while reading is also turned
            // into null. Callers therefore get the same result for a failed read as for an empty
            // value.
            if (parameter == null) return null;

            object returnValue;

            try
            {
                switch (parameter.StorageType)
                {
                    case StorageType.Double:
                        // A double parameter with no value yields null rather than 0.
                        if (parameter.HasValue)
                        {
                            double d = parameter.AsDouble();

                            if (convertToProjectUnits)
                            {
                                // Without conversion the value stays in Revit internal units. With
                                // it, the project's display unit for the definition's unit type is
                                // applied through ConvertInternalValueToProjectUnit.
                                d = ConvertInternalValueToProjectUnit(element.Document, parameter.Definition.UnitType, d);
                            }

                            returnValue = d;
                        }
                        else
                        {
                            returnValue = null;
                        }
                        break;
                    case StorageType.ElementId:
                        // Element id parameters come back as whatever
                        // DocumentHelper.GetElementName returns for the id, not as the id itself.
                        returnValue = DocumentHelper.GetElementName(element.Document, parameter.AsElementId());
                        break;
                    case StorageType.Integer:
                        // Yes/No parameters are stored as integers and come back as bool, so 1
                        // gives true and 0 gives false; other integer parameters stay int.
                        if (parameter.Definition.ParameterType == ParameterType.YesNo)
                        {
                            returnValue = parameter.AsInteger() != 0;
                        }
                        else
                        {
                            returnValue = parameter.AsInteger();
                        }

                        break;
                    case StorageType.String:
                        // AsString gives null for a string parameter that has no value.
                        returnValue = parameter.AsString();
                        break;
                    default:
                        returnValue = null;
                        break;
                }
            }
            catch (Exception)
            {
                return null;
            }

            return returnValue;
        }
        /// <summary>
        /// Gets parameter value
        /// </summary>
        /// <param name="document">The document</param>
        /// <param name="parameter">The parameter</param>
        /// <returns>Value of this parameter</returns>
        public static object GetParameterValue(Document document, Parameter parameter)
        {
            // Same conversions as the element overload but with no unit conversion, so doubles
            // stay in internal units; only the document is needed, to resolve element id names.
            if (parameter == null) return null;

            object returnValue;

            try
            {
                switch (parameter.StorageType)
                {
                    case StorageType.Double:
                        if (parameter.HasValue)
                        {
                            returnValue = parameter.AsDouble();
                        }
                        else
                        {
                            returnValue = null;
                        }
                        break;
                    case StorageType.ElementId:
                        returnValue = DocumentHelper.GetElementName(document, parameter.AsElementId());
                        break;
                    case StorageType.Integer:
                        if (parameter.Definition.ParameterType == ParameterType.YesNo)
                        {
                            returnValue = parameter.AsInteger() != 0;
                        }
                        else
                        {
                            returnValue = parameter.AsInteger();
                        }

                        break;
                    case StorageType.String:
                        returnValue = parameter.AsString();
                        break;
                    default:
                        returnValue = null;
                        break;
                }
            }
            catch (Exception)
            {
                return null;
            }

            return returnValue;
        }

        /// <summary>
        /// Adds paramter for element type
        /// </summary>
        /// <param name="element">The element</param>
        /// <param name="paramName">The parameter name</param>
        public static void AddSharedProjectParameter(Element element, string paramName)
        {
            // Nothing happens for a null element or an empty name.
            if (element == null || string.IsNullOrEmpty(paramName))
            {
                return;
            }

            Document doc = element.Document;

            // A fresh GUID is made on every call, so each call defines a distinct shared parameter
            // even when the name repeats.
            var paramGuid = Guid.NewGuid();

            // The parameter is created as visible, user-modifiable text and offered to all
            // categories in the document's settings.
            AddSharedProjectParameter(doc, paramGuid, ParameterType.Text, paramName, Constants.PARAMETERS_DESC,
                                      true, true, doc.Settings.Categories);
        }

        /// <summary>
        /// Adds shared parameter to realted categories
        /// </summary>
        /// <param name="document">The document</param>
        /// <param name="paramGuid">The GUID of parameter</param>
        /// <param name="type">The parameter type</param>
        /// <param name="paramName">The parameter name</param>
        /// <param name="parmDesc">The parameter description</param>
        /// <param name="visible">Is the parameter visible?</param>
        /// <param name="userModifiable">Can the user change the value?</param>
        /// <param name="builtInCategories">The built in cateories</param>
        public static void AddSharedProjectParameter(Document document, Guid paramGuid, ParameterType type, string paramName, string parmDesc, bool visible, bool userModifiable, Categories builtInCategories)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document) + " is null");
            }

            Application app = document.Application;

            using (var actionTransaction = new Transaction(document, Properties.Resources.transactionAddParameter))
            {
                // When the caller already has a transaction open, the document is modifiable and
                // nothing is started here. Both the rollback and the final commit then skip, and
                // the outcome is left to the caller's transaction.
                if (!document.IsModifiable)
                {
                    actionTransaction.Start();
                }

                // The current shared parameter file path is kept so the finally block can restore
                // it.
                string originalFile = app.SharedParametersFilename;

                // A new empty temp file is used as the shared parameter file, so the user's own
                // shared parameter file is never written to. Both it and the empty file created
                // by GetTempFileName are deleted.
                string tempName = System.IO.Path.GetTempFileName();
                string tempFile = tempName + Constants.TXT_EXTENSION;
                using (System.IO.File.Create(tempFile)) { }
                app.SharedParametersFilename = tempFile;

                DefinitionFile definitionFile = app.OpenSharedParameterFile();

                if (definitionFile == null)
                {
                    throw new Exception("Failed to create shared parameter file.");
                }

                // Definitions always go under the Constants.PARAMETERS_GROUP group; the indexer
                // returns null when that group is absent.
                DefinitionGroup definitionGroup = definitionFile.Groups[Constants.PARAMETERS_GROUP];

                // If no DefinitionGroup for this category exists yet create it
                if (definitionGroup == null)
                {
                    definitionGroup = definitionFile.Groups.Create(Constants.PARAMETERS_GROUP);
                }

                if (definitionGroup == null)
                {
                    throw new Exception("Failed to create shared parameter group");
                }

                // If the group already holds a definition with this name, it is reused, and the
                // passed GUID, type, visibility and description are not applied.
                Definition definition = definitionGroup.Definitions[paramName];

                if (definition == null)
                {
                    var options = new ExternalDefinitionCreationOptions(paramName, type);
                    options.GUID = paramGuid;
                    options.UserModifiable = userModifiable;
                    options.Visible = visible;
                    options.Description = parmDesc;

                    definition = definitionGroup.Definitions.Create(options);
                }

                if (definition == null)
                {
                    throw new Exception("Failed to create shared parameter definition");
                }

                // Creating the application category set..
                var categorySet = app.Create.NewCategorySet();

                // Categories that do not accept bound parameters are left out of the binding.
                foreach (Category category in builtInCategories)
                {
                    if (category.AllowsBoundParameters)
                    {
                        categorySet.Insert(category);
                    }
                }

                try
                {
                    // A type binding makes the parameter a type parameter, shown under the Data
                    // group (PG_DATA).
                    Binding binding = app.Create.NewTypeBinding(categorySet);
                    document.ParameterBindings.Insert(definition, binding, BuiltInParameterGroup.PG_DATA);
                }
                catch (System.Exception)
                {
                    // A failure while binding rolls back only a transaction started here and is
                    // not rethrown, so the method returns normally.
                    if (actionTransaction.GetStatus() == TransactionStatus.Started)
                    {
                        actionTransaction.RollBack();
                    }
                }
                finally
                {
                    // Runs whether or not binding failed, so the application's shared parameter
                    // file setting is put back and both temporary files are removed.
                    app.SharedParametersFilename = originalFile;
                    System.IO.File.Delete(tempFile);
                    System.IO.File.Delete(tempName);
                }

                // Commits only if this method started the transaction and it was not rolled back.
                if (actionTransaction.GetStatus() == TransactionStatus.Started)
                {
                    actionTransaction.Commit();
                }
            }

        }

        /// <summary>
        /// Adds shared parameters to realted categories
        /// </summary>
        /// <param name="document">The document</param>
        /// <param name="parameters">The parameter descriptions</param>
        /// <param name="builtInCategories">The built in cateories</param>
        public static void AddSharedProjectParameters(Document document, IEnumerable<ParameterDescripion> parameters, CategorySet builtInCategories)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document) + " is null");
            }

            Application app = document.Application;

            // Works like the single-parameter overload, but every description is created and bound
            // within one transaction and one temporary shared parameter file.
            using (var actionTransaction = new Transaction(document, Properties.Resources.transactionAddParameter))
            {
                if (!document.IsModifiable)
                {
                    actionTransaction.Start();
                }

                string originalFile = app.SharedParametersFilename;

                string tempName = System.IO.Path.GetTempFileName();
                string tempFile = tempName + Constants.TXT_EXTENSION;
                using (System.IO.File.Create(tempFile)) { }
                app.SharedParametersFilename = tempFile;

                DefinitionFile definitionFile = app.OpenSharedParameterFile();

                if (definitionFile == null)
                {
                    throw new Exception("Failed to create shared parameter file.");
                }

                DefinitionGroup definitionGroup = definitionFile.Groups[Constants.PARAMETERS_GROUP];

                // If no DefinitionGroup for this category exists yet create it
                if (definitionGroup == null)
                {
                    definitionGroup = definitionFile.Groups.Create(Constants.PARAMETERS_GROUP);
                }

                if (definitionGroup == null)
                {
                    throw new Exception("Failed to create shared parameter group");
                }

                try
                {
                    // A description whose name already has a definition in the group is skipped
                    // entirely and not bound again. This happens, for example, when a name is
                    // repeated earlier in the list.
                    foreach (var paramDescripion in parameters)
                    {
                        string paramName = paramDescripion.Name;
                        Definition definition = definitionGroup.Definitions[paramName];

                        if (definition == null)
                        {
                            var options = new ExternalDefinitionCreationOptions(paramName, paramDescripion.ParameterType);
                            // The description's GUID becomes the shared parameter's GUID.
                            // SetParameterValue, AddParameterMultiLineValue and the
                            // description-based GetParameterValue later require this GUID to
                            // match.
                            options.GUID = paramDescripion.Guid;
                            options.UserModifiable = paramDescripion.UserModifiable;
                            options.Visible = paramDescripion.Visible;
                            options.Description = paramDescripion.Description;

                            definition = definitionGroup.Definitions.Create(options);

                            // A null definition throws. The outer catch turns this into a rollback
                            // of a transaction started here, and the remaining descriptions are
                            // abandoned.
                            if (definition == null)
                            {
                                throw new Exception("Failed to create shared parameter definition");
                            }

                            // Creating the application category set..
                            var categorySet = app.Create.NewCategorySet();

                            foreach (Category category in builtInCategories)
                            {
                                if (category.AllowsBoundParameters)
                                {
                                    categorySet.Insert(category);
                                }
                            }

                            // A binding failure for one parameter is ignored, so the loop
                            // continues with the next description and the transaction is still
                            // committed.
                            try
                            {
                                Binding binding = app.Create.NewTypeBinding(categorySet);
                                document.ParameterBindings.Insert(definition, binding, BuiltInParameterGroup.PG_DATA);
                            }
                            catch (System.Exception)
                            {
                            }
                        }
                    }
                }
                catch (System.Exception)
                {
                    // Any other exception rolls back a transaction started here and is not
                    // rethrown.
                    if (actionTransaction.GetStatus() == TransactionStatus.Started)
                    {
                        actionTransaction.RollBack();
                    }
                }
                finally
                {
                    app.SharedParametersFilename = originalFile;
                    System.IO.File.Delete(tempFile);
                    System.IO.File.Delete(tempName);
                }

                if (actionTransaction.GetStatus() == TransactionStatus.Started)
                {
                    actionTransaction.Commit();
                }
            }

        }

        /// <summary>
        /// Sets parameter value
        /// </summary>
        /// <param name="document">The document</param>
        /// <param name="elementTypeId">The element type ID</param>
        /// <param name="parameterDescripion">The parameter descripion</param>
        /// <param name="value">The value to set</param>
        public static void SetParameterValue(Document document, ElementId elementTypeId, ParameterDescripion parameterDescripion, object value)
        {
            // Writes go to the element identified by elementTypeId, and the method returns
            // silently if that element or the matching shared parameter is missing.
            Element elementType = document.GetElement(elementTypeId);

            if (elementType == null) return;

            // The parameter is matched by both name and GUID, so a same-named parameter from
            // another definition, or one that is not shared, is not written.
            Parameter param = elementType.GetParameters(parameterDescripion.Name).FirstOrDefault(p => p.IsShared && p.GUID == parameterDescripion.Guid);

            if (param == null) return;

            // A SubTransaction can only run inside an open Transaction, so the caller must already
            // have one started on the document. The bool from the extension SetParameterValue is
            // discarded, so a rejected value is not reported.
            using (var tr = new SubTransaction(document))
            {
                tr.Start();
                SetParameterValue(elementType, param, value);
                tr.Commit();
            }
        }

        /// <summary>
        /// Appends a "material:value" line to a shared parameter on the element type, matched by
        /// name and GUID. For example, existing "Steel:12" with materialName "Wood" and value "5"
        /// gives "Steel:12", Constants.ENTER, "Wood:5". With clean true, or no previous value, the
        /// result is just "Wood:5".
        /// </summary>
        public static void AddParameterMultiLineValue(Document document, ElementId elementTypeId, ParameterDescripion parameterDescripion, string materialName, string value, bool clean = false)
        {
            Element elementType = document.GetElement(elementTypeId);

            if (elementType == null) return;

            Parameter param = elementType.GetParameters(parameterDescripion.Name).FirstOrDefault(p => p.IsShared && p.GUID == parameterDescripion.Guid);

            string newValue = value;

            if (param == null) return;

            // The previous value is read through the document overload, so it carries no unit
            // conversion and its ToString becomes the text kept before the new line.
            var preViousValue = GetParameterValue(document, param);
            string existingValue = string.Empty;
            if (!clean && preViousValue != null)
            {
                existingValue = preViousValue.ToString();
                newValue = $"{existingValue}{Constants.ENTER}{materialName}:{value}";
            }
            else
            {
                newValue = $"{materialName}:{value}";
            }

            // Needs an open transaction on the document, as SetParameterValue does.
            using (var tr = new SubTransaction(document))
            {
                tr.Start();
                SetParameterValue(elementType, param, newValue);
                tr.Commit();
            }
        }

        /// <summary>
        /// Null is returned if the element has no type or the type lacks the matching shared
        /// parameter. The instance itself is passed on only to supply the document for unit
        /// conversion and element id names.
        /// </summary>
        public static object GetParameterValue(Element element, ParameterDescripion parameterDescripion, bool convertToProjectUnits)
        {
            // The value is read from the element's type, not the element.
            Element elementType = element.Document.GetElement(element.GetTypeId());

            if (elementType == null) return null;

            Parameter param = elementType.GetParameters(parameterDescripion.Name)
                .FirstOrDefault(p => p.IsShared && p.GUID == parameterDescripion.Guid);

            if (param == null) return null;

            return GetParameterValue(element, param, convertToProjectUnits);
        }

        /// <summary>
        /// Sets parameter value
        /// </summary>
        /// <param name="element">The element</param>
        /// <param name="param">The parameter</param>
        /// <param name="value">The value of parameter</param>
        /// <returns>Is valeu set sucessfully</returns>
        public static bool SetParameterValue(this Element element, Parameter param, object value)
        {
            // Returns false without writing for a null or read-only parameter, and for a null
            // value unless the storage type is ElementId.
            bool result = false;

            if (param == null || param.IsReadOnly || (value == null && param.StorageType != StorageType.ElementId))
            {
                return result;
            }

            try
            {
                switch (param.StorageType)
                {
                    case StorageType.Integer:
                        // Convert.ToInt32 rounds doubles to the nearest even integer on ties, so
                        // 2.5 becomes 2 and 3.5 becomes 4. A non-numeric string throws and ends in
                        // the catch, returning false.
                        int intValue = Convert.ToInt32(value);
                        result = param.Set(intValue);

                        break;
                    case StorageType.Double:
                        double doubleValue = Convert.ToDouble(value);
                        result = param.Set(doubleValue);
                        break;
                    case StorageType.String:
                        // Any value is accepted here; Convert.ToString formats numbers with the
                        // current culture, so 1.5 may be written as "1,5".
                        string stringValue = Convert.ToString(value);
                        result = param.Set(stringValue);
                        break;
                    case StorageType.ElementId:
                        // ElementId parameters are not written, so result stays false for them.
                        break;
                    default:
                        break;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return result;
        }

        /// <summary>
        /// Converts intrnal value to correct prorject unit set in Revit
        /// </summary>
        /// <param name="document">The document</param>
        /// <param name="unitType">The unit type</param>
        /// <param name="value">The value</param>
        /// <returns>Converted value</returns>
        public static double ConvertInternalValueToProjectUnit(Document document, UnitType unitType, double value)
        {
            // The document's unit settings give the display unit chosen for unitType, and the
            // internal value is converted to it. For example, an internal length of 1.0 foot
            // becomes 304.8 in a project showing millimetres. If the lookup or conversion throws,
            // the value is returned unchanged.
            try
            {
                FormatOptions fo = document.GetUnits().GetFormatOptions(unitType);
                return UnitUtils.ConvertFromInternalUnits(value, fo.DisplayUnits);
            }
            catch
            {
                return value;
            }
        }

        #endregion
    }
}
