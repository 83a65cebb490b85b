/*
 * Holds a text value for a named property of a named control, with the name and property fixed at
 * construction and only the text changeable afterwards.
 */
namespace Draderel.Common
{
    public class ControlText
    {
        private readonly string controlName = string.Empty;
        private readonly string property = string.Empty;
        private string text = string.Empty;

        public ControlText(string name, string property)
        {
            this.controlName = name;
            this.property = property;
        }

        /// <summary>
        /// Chains to the two-argument constructor and then sets the initial text; the other
        /// constructor leaves the text empty.
        /// </summary>
        public ControlText(string name, string property, string text)
            : this(name, property)
        {
            this.text = text;
        }

        public string ControlName
        {
            get { return this.controlName; }
        }

        public string Property
        {
            get { return this.property; }
        }

        public string Text
        {
            get { return this.text; }
            set { this.text = value; }
        }
    }
}
