/*
 * Parses a line-based text response into a lookup outcome; the constructor does all the work. It
 * fills Success and, when any content line is found, a Result product whose EAN is the first
 * content line after the '---' separator, or else the first line before it. Reading stops at an
 * 'end' line.
 */
using System;
using System.Collections.Generic;
using Draderel.Utils;

namespace Draderel.Addon.Katalogdaten.openEan
{
    public class OpenEanResponseEan
    {

        public SuccessValue Success { get; private set; }

        public OpenEanProduct Result { get; private set; }

        public OpenEanResponseEan(string response)
        {
            List<string> linesAfterSeparator = new List<string>();
            List<string> linesBeforeSeparator = new List<string>();
            bool separatorSeen = false;
            // Splits on CRLF, CR or LF alike. For the lines x, ---, 123, end the lists become [x]
            // and [123], so EAN is 123.
            foreach (string line in System.Text.RegularExpressions.Regex.Split(response, "\r\n|\r|\n"))
            {
                if (line.Equals("---"))
                {
                    separatorSeen = true;
                }
                else
                {
                    if (line.Equals("end"))
                    {
                        break;
                    }
                    if (line.HasContent() && !line.Equals("---") && !line.Equals("end"))
                    {
                        if (!separatorSeen)
                        {
                            linesBeforeSeparator.Add(line);
                        }
                        else
                        {
                            linesAfterSeparator.Add(line);
                        }
                    }
                    // This is re-evaluated after every line that is not a separator, so the last
                    // evaluation wins. A response made only of '---' lines leaves Success at its
                    // default and Result null.
                    if ((linesAfterSeparator.Count > 0 || linesBeforeSeparator.Count > 0))
                    {
                        Success = SuccessValue.Found;
                        Result = new OpenEanProduct();
                        Result.Attribute = new List<string>();
                        Result.EAN = (linesAfterSeparator.Count <= 0 ? linesBeforeSeparator[0] : linesAfterSeparator[0]);
                    }
                    else
                    {
                        Success = SuccessValue.NotFound;
                    }
                }
            }
        }
    }
}
