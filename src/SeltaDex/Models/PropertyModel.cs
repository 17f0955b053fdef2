/*
 * Describes one parameter choice: its name, whether it is included, required or used as a comment,
 * and whether it is read from a material, instance or type.
 */
namespace SeltaDex.Models
{
    using Autodesk.Revit.DB;

    using SeltaDex.Enumerations;

    public class PropertyModel
    {
        private ParameterTypes parameterType;

        public string Name { get; set; }

        public bool Include { get; set; }

        public bool IsRequered { get; set; }

        public bool UseAsComment { get; set; }

        public ParameterTypes ParameterType
        {
            get => parameterType;

            set
            {
                parameterType = value;
            }
        }
    }
}
