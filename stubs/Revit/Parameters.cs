// Stand-in for the Revit API: parameters, the shared parameter file and type bindings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Definition
    {
        internal Definition(string name, ParameterType parameterType, Guid guid = default(Guid))
        {
            Name = name;
            ParameterType = parameterType;
            Guid = guid;
        }

        public string Name { get; }

        public ParameterType ParameterType { get; }

        public UnitType UnitType => ParameterType == ParameterType.Length ? UnitType.UT_Length
            : ParameterType == ParameterType.Area ? UnitType.UT_Area : UnitType.UT_Undefined;

        internal Guid Guid { get; }
    }

    public class Parameter
    {
        private readonly Element owner;
        private object value;

        internal Parameter(Element owner, Definition definition, object value, BuiltInParameter? builtInParameter)
        {
            this.owner = owner;
            this.value = value;
            Definition = definition;
            BuiltInParameter = builtInParameter;
        }

        public Definition Definition { get; }

        internal BuiltInParameter? BuiltInParameter { get; }

        public StorageType StorageType
        {
            get
            {
                switch (Definition.ParameterType)
                {
                    case ParameterType.Text:
                    case ParameterType.MultilineText:
                        return value is ElementId ? StorageType.ElementId : StorageType.String;
                    case ParameterType.YesNo:
                        return StorageType.Integer;
                    default:
                        return StorageType.Double;
                }
            }
        }

        /// <summary>Only a shared parameter has one: reading it on another throws.</summary>
        public Guid GUID => IsShared ? Definition.Guid : throw new InvalidOperationException("The parameter is not a shared parameter.");

        public bool IsShared => Definition.Guid != Guid.Empty;

        public bool IsReadOnly { get; internal set; }

        public bool HasValue => value != null;

        public double AsDouble() => value == null ? 0 : Convert.ToDouble(value);

        public int AsInteger() => value == null ? 0 : Convert.ToInt32(value);

        public string AsString() => value as string;

        public ElementId AsElementId() => value as ElementId ?? ElementId.InvalidElementId;

        public bool Set(int newValue) => Store(StorageType.Integer, newValue);

        public bool Set(double newValue) => Store(StorageType.Double, newValue);

        public bool Set(string newValue) => Store(StorageType.String, newValue);

        private bool Store(StorageType storageType, object newValue)
        {
            owner.Document.CheckModifiable();
            if (IsReadOnly || StorageType != storageType)
            {
                return false;
            }

            value = newValue;
            return true;
        }
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ParameterType type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }

        public ParameterType Type { get; }

        public Guid GUID { get; set; } = Guid.NewGuid();

        public bool UserModifiable { get; set; } = true;

        public bool Visible { get; set; } = true;

        public string Description { get; set; }
    }

    /// <summary>
    /// A shared parameter file: one tab-separated line a group ("GROUP name") or a definition
    /// ("PARAM guid name type group"). What is created is written to the file at once.
    /// </summary>
    public class DefinitionFile
    {
        internal DefinitionFile(string path)
        {
            Groups = new DefinitionGroups(path);
            foreach (var fields in File.ReadAllLines(path).Select(l => l.Split('\t')))
            {
                if (fields[0] == "GROUP")
                {
                    Groups.Add(new DefinitionGroup(fields[1], path));
                }
                else if (fields[0] == "PARAM")
                {
                    Groups[fields[4]].Definitions.Add(new Definition(fields[2], (ParameterType)Enum.Parse(typeof(ParameterType), fields[3]), new Guid(fields[1])));
                }
            }
        }

        public DefinitionGroups Groups { get; }
    }

    public class DefinitionGroups : List<DefinitionGroup>
    {
        private readonly string path;

        internal DefinitionGroups(string path)
        {
            this.path = path;
        }

        public DefinitionGroup this[string name] => this.FirstOrDefault(g => g.Name == name);

        public DefinitionGroup Create(string name)
        {
            File.AppendAllLines(path, new[] { "GROUP\t" + name });
            var group = new DefinitionGroup(name, path);
            Add(group);
            return group;
        }
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(string name, string path)
        {
            Name = name;
            Definitions = new Definitions(this, path);
        }

        public string Name { get; }

        public Definitions Definitions { get; }
    }

    public class Definitions : List<Definition>
    {
        private readonly DefinitionGroup group;
        private readonly string path;

        internal Definitions(DefinitionGroup group, string path)
        {
            this.group = group;
            this.path = path;
        }

        public Definition this[string name] => this.FirstOrDefault(d => d.Name == name);

        /// <summary>
        /// Only the GUID, name, type and group name are written, in this stub's own line format
        /// rather than Revit's shared parameter file layout; Visible, UserModifiable and
        /// Description are dropped.
        /// </summary>
        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            File.AppendAllLines(path, new[] { string.Join("\t", "PARAM", options.GUID, options.Name, options.Type, group.Name) });
            var definition = new Definition(options.Name, options.Type, options.GUID);
            Add(definition);
            return definition;
        }
    }

    public abstract class Binding
    {
        internal CategorySet Categories { get; set; }
    }

    public class TypeBinding : Binding
    {
    }

    public class BindingMap
    {
        private readonly Document document;

        internal BindingMap(Document document)
        {
            this.document = document;
        }

        /// <summary>A type binding gives each element type of its categories the parameter, without a value.</summary>
        public bool Insert(Definition definition, Binding binding, BuiltInParameterGroup group)
        {
            document.CheckModifiable();
            foreach (var type in document.Elements.OfType<ElementType>().Where(t => t.Category != null && binding.Categories.Items.Contains(t.Category)))
            {
                if (!type.GetParameters(definition.Name).Any(p => p.IsShared && p.GUID == definition.Guid))
                {
                    type.AddParameter(definition, null, null);
                }
            }

            return true;
        }
    }
}
