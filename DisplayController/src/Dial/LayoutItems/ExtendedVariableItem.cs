/*
 * Holds a variable name, a property name and a string value, set through the constructor or the
 * public setters.
 */
namespace DisplayController.Dial.LayoutItems
{
    public class ExtendedVariableItem
    {
        public string VariableName { get; set; }
        public string PropertyName { get; set; }
        public string Value { get; set; }

        public ExtendedVariableItem(string variableName, string propertyName, string value)
        {
            VariableName = variableName;
            PropertyName = propertyName;
            Value = value;
        }

        /// <summary>
        /// Joins the three parts as Name.Property=Value, so ("Needle", "Angle", "45") gives
        /// "Needle.Angle=45"; a null part appears as empty text.
        /// </summary>
        public override string ToString()
        {
            return $"{VariableName}.{PropertyName}={Value}";
        }
    }
}
