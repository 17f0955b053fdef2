/*
 * Turns one Revit material on one element into export entries for a quantity export.
 * GetMaterialInformation builds a base entry from the material model and the element category,
 * then adds user-chosen parameter values. It then either asks CreateSplittedMaterial for one entry
 * per compound layer that uses the material or, when no layer matches or there is no compound
 * structure, builds a single entry from the material's own area and volume. Both paths pick the
 * quantity by materialModel.Unit, derive thickness in millimetres and inches, and may set the
 * comment from area or thickness. materialModel is shared state: either path can switch its volume
 * unit to area, and the caller sees that change.
 */
using Autodesk.Revit.DB;
using ObdaTo.Properties;
using MaterialBase;
using SeltaDex;
using SeltaDex.Enumerations;
using SeltaDex.Models;
using System;
using System.Collections.Generic;
using System.Linq;

using Category = Autodesk.Revit.DB.Category;
using Element = Autodesk.Revit.DB.Element;
using MaterialsEnumType = SeltaDex.Enumerations.Units;

namespace ObdaTo.Helpers
{
    internal static class MaterialUtils
    {
        /// <summary>
        /// Returns one entry per compound layer that uses this material, or one element-wide entry
        /// when there are no matching layers or no compound structure. A volume unit on
        /// materialModel may be switched to M2 as a side effect.
        /// </summary>
        public static IEnumerable<MaterialInfo> GetMaterialInformation(Material material, Element element, IEnumerable<PropertyModel> properties, MaterialModel materialModel,
            MaterialBase.UnitTypes thicknessUnit)
        {
            List<MaterialInfo> materialInfo = new List<MaterialInfo>();

            // element.Category must be non-null; the category id is cast straight to
            // BuiltInCategory and also drives the structural check in ExtractMaterialInfo.
            var enumCategory = (BuiltInCategory)element.Category.Id.IntegerValue;
            var exportInfo = ExtractMaterialInfo(material, element, materialModel, enumCategory);
            // The type element may be null; the parameter lookups below then treat the type as
            // having no parameters.
            var elementType = element.Document.GetElement(element.GetTypeId());
            if (properties != null)
            {
                // Runs before the quantity steps, so an area or thickness comment chosen later
                // replaces any comment set from these extra properties.
                AddAdditionalProperties(material, element, properties, exportInfo, elementType);
            }

            var compoundStructure = GetCompoundStructure(element);
            var shouldSplitCore = false;

            if (compoundStructure != null)
            {
                var compoundStructures = CreateSplittedMaterial(compoundStructure, exportInfo, thicknessUnit,
                    material, element, properties, materialModel);
                // True only when at least one layer carries this material; a compound type whose
                // layers all use other materials falls through to the element-wide path below.
                shouldSplitCore = compoundStructures.Any();
                materialInfo.AddRange(compoundStructures);
            }

            if (!shouldSplitCore)
            {
                // The false argument asks for the material's own area rather than painted area;
                // both values come back in internal square and cubic feet and are converted to
                // metric.
                var area = UnitUtils.ConvertFromInternalUnits(element.GetMaterialArea(material.Id, false), DisplayUnitType.DUT_SQUARE_METERS);
                var volume = UnitUtils.ConvertFromInternalUnits(element.GetMaterialVolume(material.Id), DisplayUnitType.DUT_CUBIC_METERS);

                // With no volume the material is treated as a surface, so a volume unit is forced
                // to M2, and a warning is attached.
                if (volume <= 0)
                {
                    // Only a volume unit is switched; count and area keep their unit, but the
                    // warning is set in every zero-volume case.
                    if (materialModel.Unit == MaterialsEnumType.volume)
                    {
                        materialModel.Unit = MaterialsEnumType.area;
                    }

                    exportInfo.Warning = Resources.warningZeroThickness;
                }

                // A unit matching no case leaves Unit and Quantity as the new entry had them.
                switch (materialModel.Unit)
                {
                    case MaterialsEnumType.count:
                        exportInfo.Unit = "COUNT";
                        exportInfo.Quantity = materialModel.Count;
                        break;

                    case MaterialsEnumType.area:
                        exportInfo.Unit = "M2";
                        exportInfo.Quantity = area;
                        break;

                    case MaterialsEnumType.volume:
                        exportInfo.Unit = "M3";
                        exportInfo.Quantity = volume;
                        break;
                }

                exportInfo.Area = area;
                exportInfo.Volume = volume;

                // With zero area no thickness is derived, so Thikness and ThiknessIn keep their
                // starting values and the validity test below depends on those.
                if (area > 0)
                {
                    // Volume and area are already metric, so this ratio is in metres; it is turned
                    // back into internal feet so the same conversions as the layer path apply.
                    // Example: 0.6 m³ over 3 m² gives 0.2 m, which is 7.874 in and, being above
                    // 0.4, rounds to 7.9 in, with 200.0 mm alongside.
                    var thickness = volume / area;
                    thickness = UnitUtils.ConvertToInternalUnits(thickness, DisplayUnitType.DUT_METERS);
                    int decimalPlaces = 0;
                    double inches = 0;
                    // Thikness holds the project's unit and ThiknessIn the other one; for
                    // inches Thikness takes the inch value and ThiknessIn the millimetre
                    // value. Inch values are rounded to 1 place above 0.4 and to 2 places
                    // otherwise.
                    switch (thicknessUnit)
                    {
                        case UnitTypes.In:
                            inches = UnitUtils.ConvertFromInternalUnits(thickness, DisplayUnitType.DUT_DECIMAL_INCHES);
                            decimalPlaces = inches > 0.4 ? 1 : 2;
                            exportInfo.Thikness = Math.Round(inches, decimalPlaces);
                            exportInfo.ThiknessIn = Math.Round(UnitUtils.ConvertFromInternalUnits(thickness, DisplayUnitType.DUT_MILLIMETERS), 1);
                            break;
                        case UnitTypes.MM:
                            inches = UnitUtils.ConvertFromInternalUnits(thickness, DisplayUnitType.DUT_DECIMAL_INCHES);
                            // Example: 5 mm is 0.197 in, not above 0.4, so the inch value keeps
                            // two places and becomes 0.2.
                            decimalPlaces = inches > 0.4 ? 1 : 2;
                            exportInfo.Thikness = Math.Round(UnitUtils.ConvertFromInternalUnits(thickness, DisplayUnitType.DUT_MILLIMETERS), 1);
                            exportInfo.ThiknessIn = Math.Round(inches, decimalPlaces);
                            break;
                    }
                }

                // Valid when either thickness is non-zero after rounding.
                exportInfo.IsValidThickness = exportInfo.Thikness != 0 ||
                                              exportInfo.ThiknessIn != 0;

                if (properties != null)
                {
                    // Names come from LoadedData.Instance.RequeredParameters; when both area and
                    // thickness are flagged for the comment, area wins and thickness is not
                    // checked. Either one replaces a comment set by AddAdditionalProperties.
                    var areaProperty = properties.FirstOrDefault(p => p.Name == LoadedData.Instance.RequeredParameters[RequeredProperties.Area]);
                    if (areaProperty != null && areaProperty.UseAsComment)
                    {
                        exportInfo.Comment = exportInfo.Area.ToString();
                    }
                    else
                    {
                        var thicknessProperty = properties.FirstOrDefault(p => p.Name == LoadedData.Instance.RequeredParameters[RequeredProperties.Thickness]);
                        if (thicknessProperty != null && thicknessProperty.UseAsComment)
                        {
                            exportInfo.Comment = exportInfo.Thikness.ToString();
                        }
                    }
                }

                materialInfo.Add(exportInfo);
            }

            return materialInfo;
        }

        /// <summary>
        /// Fills the fields every entry for this material on this element shares: ids, names,
        /// specification, costs, service life, resource id and the structural flag; quantities and
        /// thickness are left to the callers.
        /// </summary>
        private static MaterialInfo ExtractMaterialInfo(Material material, Element element,
          MaterialModel materialModel, BuiltInCategory enumCategory)
        {
            var isStructural = false;
            var applicationStructure = false;

            var exportInfo = new MaterialInfo(material.Id.IntegerValue, (int)enumCategory)
            {
                Class = element.GetType().Name,   //Wall, Ceiling ...
            };

            // Category name (actually, built-in category name)
            var categoryName = enumCategory.ToString();

            exportInfo.Category = element.Category.Name;
            exportInfo.Name = materialModel.Name;

            exportInfo.Material = materialModel.Name;
            exportInfo.Solidity = materialModel.Solidity;

            exportInfo.SpecificationKey = materialModel.SpecificationKey;
            exportInfo.SpecificationValue = materialModel.SpecificationValue;

            // The STRUCTURAL parameter counts only when it exists and is non-zero.
            if (element.get_Parameter(BuiltInParameter.STRUCTURAL) is Parameter p && p.AsInteger() != 0)
            {
                isStructural = true;
            }

            // Relies on the enum name being longer than four characters; Substring throws
            // otherwise.
            string category = categoryName.Substring(4); // remove OST_ prefix
            // Needs more than 11 characters after the prefix and a case-insensitive "structural"
            // start: OST_StructuralColumns gives StructuralColumns, 17 characters, so it counts,
            // while a name of exactly 11 characters does not.
            if (category.Length > 11 && category.Substring(0, 10).ToLower() == "structural")
            {
                applicationStructure = true;
            }

            exportInfo.Structural = applicationStructure || isStructural;

            exportInfo.AnnualMaintanceCost = materialModel.AnnualMaintanceCost;
            exportInfo.UnitCost = materialModel.UnitCost;
            exportInfo.ServiceLife = materialModel.ServiceLife;
            exportInfo.ResourceId = materialModel.ResourceId;

            return exportInfo;
        }

        /// <summary>
        /// Builds one entry per layer whose material matches. The first entry reuses exportInfo and
        /// later ones are copies of it as it came in, so every layer starts from the same base
        /// values.
        /// </summary>
        public static IEnumerable<MaterialInfo> CreateSplittedMaterial(CompoundStructure compoundStructure, MaterialInfo exportInfo,
            MaterialBase.UnitTypes thicknessUnit, Material material, Element element, IEnumerable<PropertyModel> properties, MaterialModel materialModel)
        {
            // The host's computed area is read once, in square feet, and reused for every layer;
            // without that parameter it is null, and area and volume units then leave Quantity,
            // Area and Volume unset.
            Parameter parameter = element.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);

            double? area = parameter?.AsDouble();
            List<MaterialInfo> resultList = new List<MaterialInfo>();

            // Layers are matched by integer id, so a material used in two layers yields two
            // entries, in layer order.
            var layers = compoundStructure.GetLayers().Where(l => l.MaterialId.IntegerValue == material.Id.IntegerValue).ToList();
            // The copy is taken before the loop because the first layer writes into exportInfo
            // itself; copying later would carry values such as the first layer's warning into the
            // others.
            MaterialInfo baseInfo = new MaterialInfo(exportInfo);
            MaterialInfo ei = exportInfo;
            for (int i = 0; i < layers.Count; i++)
            {
                if (i != 0)
                {
                    ei = new MaterialInfo(baseInfo);
                }

                // Width is in internal feet; rounding follows the same rules as the element-wide
                // path.
                var thickness = layers[i].Width;
                var decimalPlaces = 0;
                var inches = 0.0;
                switch (thicknessUnit)
                {
                    case UnitTypes.In:
                        inches = UnitUtils.ConvertFromInternalUnits(thickness, DisplayUnitType.DUT_DECIMAL_INCHES);
                        decimalPlaces = inches > 0.4 ? 1 : 2;
                        ei.Thikness = Math.Round(inches, decimalPlaces);
                        ei.ThiknessIn = Math.Round(UnitUtils.ConvertFromInternalUnits(thickness, DisplayUnitType.DUT_MILLIMETERS), 1);
                        break;
                    case UnitTypes.MM:
                        inches = UnitUtils.ConvertFromInternalUnits(thickness, DisplayUnitType.DUT_DECIMAL_INCHES);
                        decimalPlaces = inches > 0.4 ? 1 : 2;
                        ei.Thikness = Math.Round(UnitUtils.ConvertFromInternalUnits(thickness, DisplayUnitType.DUT_MILLIMETERS), 1);
                        ei.ThiknessIn = Math.Round(inches, decimalPlaces);
                        break;
                }

                // This changes the shared materialModel, so once one layer of a positive-area host
                // has zero thickness, that layer, every later layer and the caller all report M2.
                if (ei.Thikness <= 0 && materialModel.Unit == MaterialsEnumType.volume &&
                    area.HasValue && area.Value > 0)
                {
                    // This is a surface like a roof or ceiling that doesn't have a thickness
                    // Force it to M2 so that it can at least be exported
                    materialModel.Unit = MaterialsEnumType.area;
                    ei.Warning = Resources.warningZeroThickness;
                }

                switch (materialModel.Unit)
                {
                    case MaterialsEnumType.count:
                        ei.Unit = "COUNT";
                        ei.Quantity = materialModel.Count;
                        break;

                    case MaterialsEnumType.area:
                        ei.Unit = "M2";
                        if (area.HasValue)
                        {
                            ei.Quantity = UnitUtils.ConvertFromInternalUnits(area.Value, DisplayUnitType.DUT_SQUARE_METERS);
                        }
                        break;

                    case MaterialsEnumType.volume:
                        ei.Unit = "M3";
                        if (area.HasValue)
                        {
                            // Volume is host area times layer width in cubic feet. Example: 107.64
                            // ft² (10 m²) times 0.656 ft (200 mm) is about 70.6 ft³, reported as
                            // 2.0 m³.
                            ei.Quantity = UnitUtils.ConvertFromInternalUnits(area.Value * layers[i].Width, DisplayUnitType.DUT_CUBIC_METERS);
                        }
                        break;
                }

                // Every layer gets the whole host area, not a share of it.
                if (area.HasValue)
                {
                    ei.Area = UnitUtils.ConvertFromInternalUnits(area.Value, DisplayUnitType.DUT_SQUARE_METERS);
                    ei.Volume = UnitUtils.ConvertFromInternalUnits(area.Value * layers[i].Width, DisplayUnitType.DUT_CUBIC_METERS);
                }

                ei.IsValidThickness = ei.Thikness != 0 || ei.ThiknessIn != 0;

                // Same comment precedence as the element-wide path: area first, then thickness.
                if (properties != null)
                {
                    var areaProperty = properties.FirstOrDefault(p => p.Name == LoadedData.Instance.RequeredParameters[RequeredProperties.Area]);
                    if (areaProperty != null && areaProperty.UseAsComment)
                    {
                        ei.Comment = ei.Area.ToString();
                    }
                    else
                    {
                        var thicknessProperty = properties.FirstOrDefault(p => p.Name == LoadedData.Instance.RequeredParameters[RequeredProperties.Thickness]);
                        if (thicknessProperty != null && thicknessProperty.UseAsComment)
                        {
                            ei.Comment = ei.Thikness.ToString();
                        }
                    }
                }

                resultList.Add(ei);
            }

            return resultList;
        }

        /// <summary>
        /// Only walls, floors, roofs and ceilings are looked at, through their type element; any
        /// other category, or a type of an unexpected class, yields null, which sends
        /// GetMaterialInformation to the element-wide path.
        /// </summary>
        public static CompoundStructure GetCompoundStructure(Element element)
        {
            var enumCategory = (BuiltInCategory)element.Category.Id.IntegerValue;
            switch (enumCategory)
            {
                case BuiltInCategory.OST_Walls:
                    if (element.Document.GetElement(element.GetTypeId()) is WallType wt)
                    {
                        return wt.GetCompoundStructure();
                    }

                    return null;
                case BuiltInCategory.OST_Floors:
                    if (element.Document.GetElement(element.GetTypeId()) is FloorType ft)
                    {
                        return ft.GetCompoundStructure();
                    }

                    return null;
                case BuiltInCategory.OST_Roofs:
                    if (element.Document.GetElement(element.GetTypeId()) is RoofType rft)
                    {
                        return rft.GetCompoundStructure();
                    }

                    return null;
                case BuiltInCategory.OST_Ceilings:
                    if (element.Document.GetElement(element.GetTypeId()) is CeilingType ct)
                    {
                        return ct.GetCompoundStructure();
                    }

                    return null;
            }

            return null;
        }

        /// <summary>
        /// Skips required properties and those neither included nor used as a comment, and ignores
        /// null or empty values. A property can both add to ExtraInfo and set the comment; when
        /// several set the comment, the last one with a value wins.
        /// </summary>
        private static void AddAdditionalProperties(Material material, Element element,
            IEnumerable<PropertyModel> properties, MaterialInfo exportInfo, Element elementType)
        {
            foreach (var prop in properties)
            {
                if (prop.IsRequered)
                {
                    continue;
                }

                if (!prop.Include && !prop.UseAsComment)
                {
                    continue;
                }

                var value = GetParameterValue(prop, material, element, elementType, true);
                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }

                if (prop.Include)
                {
                    exportInfo.ExtraInfo.Add(prop.Name, value);
                }

                if (prop.UseAsComment)
                {
                    exportInfo.Comment = value;
                }
            }
        }

        /// <summary>
        /// ParameterType picks where to look: None searches several sources in turn, the other
        /// types one source each, and an unknown type gives an empty string. Only the first
        /// parameter with the name is used, formatted through ParametersUtils with the element as
        /// context; a null value gives a null string, which AddAdditionalProperties skips.
        /// </summary>
        private static string GetParameterValue(PropertyModel property, Material material, Element element, Element elementType,
            bool convertToProjectUnits)
        {
            switch (property.ParameterType)
            {
                case ParameterTypes.None:
                    return GetParameterValue(property.Name, material, element, elementType, convertToProjectUnits);

                case ParameterTypes.Material:
                    var materialParameters = material.GetParameters(property.Name);
                    if (materialParameters.Any())
                    {
                        return ParametersUtils.GetParameterValue(element, materialParameters.First(), convertToProjectUnits)?.ToString();
                    }

                    return string.Empty;

                case ParameterTypes.Element:
                    var sharedParameters = element.GetParameters(property.Name);
                    if (sharedParameters.Any())
                    {
                        return ParametersUtils.GetParameterValue(element, sharedParameters.First(), convertToProjectUnits)?.ToString();
                    }

                    return string.Empty;

                case ParameterTypes.ElementType:
                    if (elementType == null)
                    {
                        return string.Empty;
                    }

                    var parameters = elementType.GetParameters(property.Name);
                    if (parameters.Any())
                    {
                        return ParametersUtils.GetParameterValue(element, parameters.First(), convertToProjectUnits)?.ToString();
                    }

                    return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Search order settles name clashes: the element type for "Family Name" (read without unit
        /// conversion), then the material, the element and finally the element type. A "Family
        /// Name" not found on the type continues through the same order.
        /// </summary>
        private static string GetParameterValue(string propertyName, Material material, Element element, Element elementType, bool convertToProjectUnits)
        {
            if (propertyName.Equals("Family Name") && (elementType != null))
            {
                var elemTypeParameters = elementType.GetParameters(propertyName);
                if (elemTypeParameters.Any())
                {
                    return ParametersUtils.GetParameterValue(element, elemTypeParameters.First(), false)?.ToString();
                }
            }

            var materialParameters = material.GetParameters(propertyName);
            if (materialParameters.Any())
            {
                return ParametersUtils.GetParameterValue(element, materialParameters.First(), convertToProjectUnits)?.ToString();
            }

            var parameters = element.GetParameters(propertyName);
            if (parameters.Any())
            {
                return ParametersUtils.GetParameterValue(element, parameters.First(), convertToProjectUnits)?.ToString();
            }

            if (elementType == null)
            {
                return string.Empty;
            }

            var typeParameters = elementType.GetParameters(propertyName);
            if (typeParameters.Any())
            {
                return ParametersUtils.GetParameterValue(element, typeParameters.First(), convertToProjectUnits)?.ToString();
            }

            return string.Empty;
        }

    }
}
