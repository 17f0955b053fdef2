// Stand-in for the Revit API: elements, types with layers, links and views, held in memory.
// Lengths are internal units (feet), areas square feet and volumes cubic feet.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Element
    {
        private readonly BuiltInCategory? category;
        private readonly List<Parameter> parameters = new List<Parameter>();
        private readonly Dictionary<int, Tuple<double, double>> materialQuantities = new Dictionary<int, Tuple<double, double>>();

        public Element(BuiltInCategory? category = null, ElementType type = null, string name = null)
        {
            this.category = category;
            TypeId = type?.Id ?? ElementId.InvalidElementId;
            Name = name ?? type?.Name;
        }

        public ElementId Id { get; internal set; }

        public Document Document { get; internal set; }

        public Category Category => category.HasValue ? Categories.Get(category.Value) : null;

        public string Name { get; set; }

        /// <summary>The host's part: the phase the element was created in.</summary>
        public ElementId CreatedPhaseId { get; set; }

        public IEnumerable<Parameter> ParametersMap => parameters;

        private ElementId TypeId { get; }

        public ElementId GetTypeId() => TypeId;

        /// <summary>The host's part: a parameter of this element, with its value in internal units.</summary>
        public Parameter AddParameter(string name, ParameterType type, object value)
        {
            return AddParameter(new Definition(name, type), value, null);
        }

        internal Parameter AddParameter(Definition definition, object value, BuiltInParameter? builtInParameter)
        {
            var parameter = new Parameter(this, definition, value, builtInParameter);
            parameters.Add(parameter);
            return parameter;
        }

        /// <summary>The host's part: how much of a material the element holds.</summary>
        public void SetMaterialQuantity(ElementId materialId, double area, double volume)
        {
            materialQuantities[materialId.IntegerValue] = Tuple.Create(area, volume);
        }

        public Parameter get_Parameter(BuiltInParameter parameter) => parameters.FirstOrDefault(p => p.BuiltInParameter == parameter);

        public IList<Parameter> GetParameters(string name) => parameters.Where(p => p.Definition.Name == name).ToList();

        /// <summary>
        /// returnPaintMaterials is ignored here, and usePaintMaterial is ignored in
        /// GetMaterialArea, both here and in HostObject, so paint materials are never told apart as
        /// they are in Revit.
        /// </summary>
        public virtual ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => materialQuantities.Keys.Select(id => new ElementId(id)).ToList();

        public virtual double GetMaterialArea(ElementId materialId, bool usePaintMaterial) => Quantity(materialId)?.Item1 ?? 0;

        public virtual double GetMaterialVolume(ElementId materialId) => Quantity(materialId)?.Item2 ?? 0;

        private Tuple<double, double> Quantity(ElementId materialId) => materialQuantities.TryGetValue(materialId.IntegerValue, out var q) ? q : null;
    }

    public class ElementType : Element
    {
        public ElementType(BuiltInCategory? category, string name)
            : base(category, null, name)
        {
        }
    }

    public class Material : Element
    {
        public Material(string name)
            : base(null, null, name)
        {
        }
    }

    public class ProjectInfo : Element
    {
    }

    public class Phase : Element
    {
        public Phase(string name)
            : base(null, null, name)
        {
        }
    }

    public class FamilyInstance : Element
    {
        public FamilyInstance(BuiltInCategory category, ElementType type)
            : base(category, type)
        {
        }
    }

    public class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width, ElementId materialId)
        {
            Width = width;
            MaterialId = materialId;
        }

        public double Width { get; }

        public ElementId MaterialId { get; }
    }

    public class CompoundStructure
    {
        private readonly IList<CompoundStructureLayer> layers;

        internal CompoundStructure(IList<CompoundStructureLayer> layers)
        {
            this.layers = layers;
        }

        public IList<CompoundStructureLayer> GetLayers() => layers.ToList();
    }

    /// <summary>A type built from layers: walls, floors, roofs and ceilings.</summary>
    public class HostObjAttributes : ElementType
    {
        private readonly CompoundStructure structure;

        public HostObjAttributes(BuiltInCategory category, string name, params CompoundStructureLayer[] layers)
            : base(category, name)
        {
            structure = new CompoundStructure(layers);
        }

        public CompoundStructure GetCompoundStructure() => structure;
    }

    public class WallType : HostObjAttributes
    {
        public WallType(string name, params CompoundStructureLayer[] layers)
            : base(BuiltInCategory.OST_Walls, name, layers)
        {
        }
    }

    public class FloorType : HostObjAttributes
    {
        public FloorType(string name, params CompoundStructureLayer[] layers)
            : base(BuiltInCategory.OST_Floors, name, layers)
        {
        }
    }

    public class RoofType : HostObjAttributes
    {
        public RoofType(string name, params CompoundStructureLayer[] layers)
            : base(BuiltInCategory.OST_Roofs, name, layers)
        {
        }
    }

    public class CeilingType : HostObjAttributes
    {
        public CeilingType(string name, params CompoundStructureLayer[] layers)
            : base(BuiltInCategory.OST_Ceilings, name, layers)
        {
        }
    }

    /// <summary>
    /// A layered element: it holds each material of its type's layers over its whole area, with the
    /// volume of that material's layers.
    /// </summary>
    public class HostObject : Element
    {
        private readonly HostObjAttributes type;

        public HostObject(BuiltInCategory category, HostObjAttributes type, double area)
            : base(category, type)
        {
            this.type = type;
            AddParameter(new Definition("Area", ParameterType.Area), area, BuiltInParameter.HOST_AREA_COMPUTED).IsReadOnly = true;
        }

        public override ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) =>
            Layers(null).Select(l => l.MaterialId).Concat(base.GetMaterialIds(returnPaintMaterials)).Distinct().ToList();

        public override double GetMaterialArea(ElementId materialId, bool usePaintMaterial) =>
            Layers(materialId).Any() ? HostArea : base.GetMaterialArea(materialId, usePaintMaterial);

        public override double GetMaterialVolume(ElementId materialId) =>
            Layers(materialId).Any() ? HostArea * Layers(materialId).Sum(l => l.Width) : base.GetMaterialVolume(materialId);

        private double HostArea => get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble();

        private IEnumerable<CompoundStructureLayer> Layers(ElementId materialId) =>
            type.GetCompoundStructure().GetLayers().Where(l => materialId == null || l.MaterialId == materialId);
    }

    public class Wall : HostObject
    {
        public Wall(WallType type, double area)
            : base(BuiltInCategory.OST_Walls, type, area)
        {
        }
    }

    public class Floor : HostObject
    {
        public Floor(FloorType type, double area)
            : base(BuiltInCategory.OST_Floors, type, area)
        {
        }
    }

    /// <summary>A linked model; without a document it is not loaded.</summary>
    public class RevitLinkType : ElementType
    {
        private readonly ElementId parentId;

        public RevitLinkType(string name, Document linkedDocument, RevitLinkType parent = null)
            : base(BuiltInCategory.OST_RvtLinks, name)
        {
            LinkedDocument = linkedDocument;
            parentId = parent?.Id ?? ElementId.InvalidElementId;
        }

        internal Document LinkedDocument { get; }

        public static bool IsLoaded(Document document, ElementId typeId) => (document.GetElement(typeId) as RevitLinkType)?.LinkedDocument != null;

        public ElementId GetParentId() => parentId;

        public ICollection<ElementId> GetChildIds() =>
            Document.Elements.OfType<RevitLinkType>().Where(t => t.parentId == Id).Select(t => t.Id).ToList();
    }

    public class RevitLinkInstance : Element
    {
        public RevitLinkInstance(RevitLinkType type)
            : base(BuiltInCategory.OST_RvtLinks, type)
        {
        }

        public Document GetLinkDocument() => (Document.GetElement(GetTypeId()) as RevitLinkType)?.LinkedDocument;
    }

    public class XYZ
    {
        /// <summary>
        /// The coordinates are discarded here; Revit keeps them as X, Y and Z.
        /// </summary>
        public XYZ(double x, double y, double z)
        {
        }
    }

    public class ViewOrientation3D
    {
        /// <summary>
        /// The arguments are discarded here; Revit keeps them as the orientation's eye position and
        /// directions.
        /// </summary>
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
        }
    }

    public class ViewFamilyType : ElementType
    {
        public ViewFamilyType(string name, ViewFamily viewFamily)
            : base(null, name)
        {
            ViewFamily = viewFamily;
        }

        public ViewFamily ViewFamily { get; }
    }

    /// <summary>Remembers the elements isolated in it; changing that needs an open transaction.</summary>
    public class View : Element
    {
        public View(string name)
            : base(null, null, name)
        {
        }

        public ICollection<ElementId> IsolatedElementIds { get; private set; } = new List<ElementId>();

        /// <summary>
        /// This is fixed at true here; Revit answers from the view's state.
        /// </summary>
        public bool CanEnableTemporaryViewPropertiesMode() => true;

        public bool DisableTemporaryViewMode(TemporaryViewMode mode)
        {
            Document.CheckModifiable();
            IsolatedElementIds = new List<ElementId>();
            return true;
        }

        public void IsolateElementsTemporary(ICollection<ElementId> elementIds)
        {
            Document.CheckModifiable();
            IsolatedElementIds = elementIds.ToList();
        }
    }

    public class View3D : View
    {
        private View3D(string name)
            : base(name)
        {
        }

        private ViewOrientation3D orientation;

        public string ViewName
        {
            get => Name;
            set => Name = value;
        }

        /// <summary>
        /// This needs no open transaction here, unlike Revit, which throws when none is open.
        /// </summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type) || type.ViewFamily != ViewFamily.ThreeDimensional)
            {
                throw new ArgumentException("A three-dimensional view family type is needed.");
            }

            return document.Add(new View3D("{3D}"));
        }

        /// <summary>
        /// This only stores the orientation here and checks for no transaction; in Revit it turns
        /// the view and needs an open transaction.
        /// </summary>
        public void SetOrientation(ViewOrientation3D orientation)
        {
            this.orientation = orientation;
        }
    }
}
