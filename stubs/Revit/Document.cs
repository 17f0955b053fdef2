// Stand-in for the Revit API: a model held in memory. A test or a run builds it with Add.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementId
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);

        public ElementId(int id)
        {
            IntegerValue = id;
        }

        public int IntegerValue { get; }

        public override bool Equals(object obj) => obj is ElementId other && other.IntegerValue == IntegerValue;

        public override int GetHashCode() => IntegerValue;

        public override string ToString() => IntegerValue.ToString();

        public static bool operator ==(ElementId a, ElementId b) => ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));

        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class Document
    {
        private readonly List<Element> elements = new List<Element>();
        private int nextId = 1000;

        public Document(string title, ApplicationServices.Application application = null)
        {
            Title = title;
            Application = application ?? new ApplicationServices.Application();
            Settings = new Settings();
            ProjectInformation = Add(new ProjectInfo { Name = title });
        }

        public string Title { get; }

        /// <summary>Empty while the model has not been saved.</summary>
        public string PathName { get; set; } = string.Empty;

        public ProjectInfo ProjectInformation { get; }

        public Settings Settings { get; }

        public ApplicationServices.Application Application { get; }

        public BindingMap ParameterBindings => new BindingMap(this);

        public View ActiveView { get; set; }

        /// <summary>
        /// This is always true here; Revit gives false once the document has been closed.
        /// </summary>
        public bool IsValidObject => true;

        public bool IsModifiable => OpenTransaction != null;

        internal Transaction OpenTransaction { get; set; }

        internal Units Units { get; } = new Units();

        /// <summary>
        /// Phases come in the order they were added to the document, and ElementPhaseStatusFilter
        /// takes that order as their sequence; Revit orders them by the project's phase sequence.
        /// </summary>
        public PhaseArray Phases => new PhaseArray(elements.OfType<Phase>().ToList());

        internal IEnumerable<Element> Elements => elements;

        /// <summary>The host's part: puts an element into the model and gives it the next id.</summary>
        public T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(nextId++);
            element.Document = this;
            elements.Add(element);
            return element;
        }

        public Element GetElement(ElementId id) => id == null ? null : elements.FirstOrDefault(e => e.Id.IntegerValue == id.IntegerValue);

        public Units GetUnits() => Units;

        /// <summary>Changing the model needs an open transaction.</summary>
        internal void CheckModifiable()
        {
            if (!IsModifiable)
            {
                throw new InvalidOperationException("The document is not modifiable: no transaction is open.");
            }
        }
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public class Category
    {
        internal Category(BuiltInCategory builtInCategory)
        {
            Id = new ElementId((int)builtInCategory);
            Name = builtInCategory.ToString().Substring(4);
            HasMaterialQuantities = builtInCategory != BuiltInCategory.OST_RvtLinks;
            AllowsBoundParameters = builtInCategory != BuiltInCategory.OST_RvtLinks;
        }

        public ElementId Id { get; }

        public string Name { get; }

        public bool HasMaterialQuantities { get; }

        public bool AllowsBoundParameters { get; }
    }

    /// <summary>One Category a BuiltInCategory, the same objects for the life of the program.</summary>
    public class Categories : IEnumerable
    {
        internal static readonly List<Category> All = Enum.GetValues(typeof(BuiltInCategory)).Cast<BuiltInCategory>().Select(c => new Category(c)).ToList();

        public int Size => All.Count;

        internal static Category Get(BuiltInCategory builtInCategory) => All.First(c => c.Id.IntegerValue == (int)builtInCategory);

        public IEnumerator GetEnumerator() => All.GetEnumerator();
    }

    public class CategorySet : IEnumerable
    {
        internal readonly List<Category> Items = new List<Category>();

        public bool Insert(Category category)
        {
            if (Items.Contains(category))
            {
                return false;
            }

            Items.Add(category);
            return true;
        }

        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class PhaseArray : IEnumerable
    {
        private readonly List<Phase> phases;

        internal PhaseArray(List<Phase> phases)
        {
            this.phases = phases;
        }

        internal int IndexOf(ElementId id) => phases.FindIndex(p => p.Id == id);

        public IEnumerator GetEnumerator() => phases.GetEnumerator();
    }

    public class FormatOptions
    {
        public FormatOptions(DisplayUnitType displayUnits)
        {
            DisplayUnits = displayUnits;
        }

        public DisplayUnitType DisplayUnits { get; set; }
    }

    /// <summary>A new model shows millimetres, square metres and cubic metres.</summary>
    public class Units
    {
        private readonly Dictionary<UnitType, FormatOptions> options = new Dictionary<UnitType, FormatOptions>
        {
            { UnitType.UT_Length, new FormatOptions(DisplayUnitType.DUT_MILLIMETERS) },
            { UnitType.UT_Area, new FormatOptions(DisplayUnitType.DUT_SQUARE_METERS) },
            { UnitType.UT_Volume, new FormatOptions(DisplayUnitType.DUT_CUBIC_METERS) },
        };

        public FormatOptions GetFormatOptions(UnitType unitType) => options[unitType];

        public void SetFormatOptions(UnitType unitType, FormatOptions formatOptions) => options[unitType] = formatOptions;
    }

    /// <summary>Internal units are feet, square feet and cubic feet.</summary>
    public static class UnitUtils
    {
        private static readonly Dictionary<DisplayUnitType, double> PerInternalUnit = new Dictionary<DisplayUnitType, double>
        {
            { DisplayUnitType.DUT_DECIMAL_FEET, 1 },
            { DisplayUnitType.DUT_FEET_FRACTIONAL_INCHES, 1 },
            { DisplayUnitType.DUT_DECIMAL_INCHES, 12 },
            { DisplayUnitType.DUT_FRACTIONAL_INCHES, 12 },
            { DisplayUnitType.DUT_METERS, 0.3048 },
            { DisplayUnitType.DUT_DECIMETERS, 3.048 },
            { DisplayUnitType.DUT_CENTIMETERS, 30.48 },
            { DisplayUnitType.DUT_MILLIMETERS, 304.8 },
            { DisplayUnitType.DUT_METERS_CENTIMETERS, 0.3048 },
            { DisplayUnitType.DUT_SQUARE_METERS, 0.3048 * 0.3048 },
            { DisplayUnitType.DUT_CUBIC_METERS, 0.3048 * 0.3048 * 0.3048 },
        };

        public static double ConvertFromInternalUnits(double value, DisplayUnitType displayUnit) => value * PerInternalUnit[displayUnit];

        public static double ConvertToInternalUnits(double value, DisplayUnitType displayUnit) => value / PerInternalUnit[displayUnit];
    }

    public class Transaction : IDisposable
    {
        private readonly Document document;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        /// <summary>
        /// The name is ignored here; Revit requires a non-empty name and shows it in the undo list.
        /// </summary>
        public Transaction(Document document, string name)
        {
            this.document = document;
        }

        public TransactionStatus Start()
        {
            if (document.OpenTransaction != null)
            {
                throw new InvalidOperationException("Another transaction is already open in this document.");
            }

            document.OpenTransaction = this;
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => End(TransactionStatus.Committed);

        /// <summary>
        /// This only clears the open transaction here, so every change made since Start stays in
        /// the model, unlike Revit, which undoes it. Disposing a started transaction keeps the
        /// changes too.
        /// </summary>
        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);

        public TransactionStatus GetStatus() => status;

        public void Dispose()
        {
            if (status == TransactionStatus.Started)
            {
                RollBack();
            }
        }

        private TransactionStatus End(TransactionStatus newStatus)
        {
            if (status != TransactionStatus.Started)
            {
                throw new InvalidOperationException("The transaction has not been started.");
            }

            document.OpenTransaction = null;
            return status = newStatus;
        }
    }

    public class SubTransaction : IDisposable
    {
        private readonly Document document;

        public SubTransaction(Document document)
        {
            this.document = document;
        }

        public TransactionStatus Start()
        {
            if (!document.IsModifiable)
            {
                throw new InvalidOperationException("A sub-transaction needs an open transaction.");
            }

            return TransactionStatus.Started;
        }

        /// <summary>
        /// This always reports Committed here, even if Start was never called, where Revit throws.
        /// No sub-transaction here can undo its changes.
        /// </summary>
        public TransactionStatus Commit() => TransactionStatus.Committed;

        public void Dispose()
        {
        }
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    /// <summary>An element is New in the phase it was created in and Existing in the later ones.</summary>
    public class ElementPhaseStatusFilter : ElementFilter
    {
        private readonly ElementId phaseId;
        private readonly ICollection<ElementOnPhaseStatus> statuses;

        public ElementPhaseStatusFilter(ElementId phaseId, ICollection<ElementOnPhaseStatus> statuses)
        {
            this.phaseId = phaseId;
            this.statuses = statuses;
        }

        internal override bool Passes(Element element)
        {
            var phases = element.Document.Phases;
            int created = phases.IndexOf(element.CreatedPhaseId);
            int phase = phases.IndexOf(phaseId);
            var status = created < 0 ? ElementOnPhaseStatus.None
                : created == phase ? ElementOnPhaseStatus.New
                : created < phase ? ElementOnPhaseStatus.Existing
                : ElementOnPhaseStatus.Future;
            return statuses.Contains(status);
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> elements;

        /// <summary>
        /// Iterating before any filter is applied gives every element of the document here, unlike
        /// Revit, which throws.
        /// </summary>
        public FilteredElementCollector(Document document)
        {
            elements = document.Elements.ToList();
        }

        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));

        public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category != null && e.Category.Id.IntegerValue == (int)category);

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);

        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.Passes);

        public IList<Element> ToElements() => elements.ToList();

        public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private FilteredElementCollector Where(Func<Element, bool> predicate)
        {
            elements = elements.Where(predicate).ToList();
            return this;
        }
    }
}
