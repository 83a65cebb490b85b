/*
 * Plain mutable data holder pairing an integer Id with two strings, Variable and Wert.
 */
namespace Draderel.Common.Exchange
{
    public class TemplateVar
    {
        public int Id { get; set; }
        public string Variable { get; set; }
        public string Wert { get; set; }
    }
}
