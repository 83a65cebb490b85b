/*
 * JSON reply shape for a catalog lookup. Answer adds the nested product record to the common state
 * fields, and Newtonsoft.Json fills both by property name, ignoring case.
 */
namespace Draderel.Addon.Katalogdaten.unicornEAN.Response
{
    public class Answer : AnswerState
    {
        public Answers answer { get; set; }

        public Answer()
        {
        }
    }

    /// <summary>
    /// All fields are strings, and Request.Send URL-decodes every one of them except Id.
    /// </summary>
    public class Answers
    {
        public string Id { get; set; }

        public string EAN { get; set; }

        public string MPN { get; set; }

        public string Hersteller { get; set; }

        public string Produktbezeichnung { get; set; }

        public string Kurzbeschreibung { get; set; }

        public string Langbeschreibung { get; set; }

        public string Attribute { get; set; }

        public string Kategorie { get; set; }

        public string PortalID { get; set; }

        public string PortalName { get; set; }

        public Answers()
        {
        }
    }
}
