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
            List<string> first = new List<string>();
            List<string> name = new List<string>();
            bool flag = false;
            foreach (string str in System.Text.RegularExpressions.Regex.Split(response, "\r\n|\r|\n"))
            {
                if (str.Equals("---"))
                {
                    flag = true;
                }
                else
                {
                    if (str.Equals("end"))
                    {
                        break;
                    }
                    if (str.HasContent() && !str.Equals("---") && !str.Equals("end"))
                    {
                        if (!flag)
                        {
                            name.Add(str);
                        }
                        else
                        {
                            first.Add(str);
                        }
                    }
                    if ((first.Count > 0 || name.Count > 0))
                    {
                        Success = SuccessValue.Found;
                        Result = new OpenEanProduct();
                        Result.Attribute = new List<string>();
                        Result.EAN = (first.Count <= 0 ? name[0] : first[0]);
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
