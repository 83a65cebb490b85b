/*
 * Checks a marketplace API key by requesting misc/getKeyInfo. The key is accepted only when the
 * reply describes an active key with write permission on orders, products and categories. The
 * result travels through a local flag that the success and error callbacks of RequestJson
 * overwrite, and the method returns whatever those callbacks left in it. The class part also holds
 * two static lists of HTML tag names and a map from carrier enum values to carrier names.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Utils;

namespace Draderel.Marketplace.Rakuten
{
    public partial class RakutenConnector : BatchMarketplaceConnector
    {
        /// <summary>
        /// Only secret is used; user, password and license exist for the override signature but are
        /// never read. The result is false for an empty secret, for a reply that fails any of the
        /// key checks, for one of the listed error codes, or for an exception outside the
        /// callbacks.
        /// </summary>
        public override bool ValidateCredentials(dynamic secret,
                                                 dynamic user     = null,
                                                 dynamic password = null,
                                                 dynamic license  = null)
        {
            try
            {
                // An empty secret is refused before any request is made, so apiKey keeps its
                // previous value in that case.
                if (!TextUtils.HasContent(secret))
                {
                    return false; // Secret must be filled
                }
                // The key under test is stored in the apiKey field before the request and stays
                // there afterwards, whether or not it proves valid.
                apiKey = secret.ToString();
                // The flag starts as true and only the callbacks change it, so a run in which
                // neither callback assigns it returns true.
                bool valid = true;
                // The request sends an empty parameter set. The first lambda handles a successful
                // reply and the second handles the error reply.
                this.RequestJson("misc/getKeyInfo", new Dictionary<string, dynamic>(), success =>
                {
                    try
                    {
                        if (success.Key != null)
                        {
                            try
                            {
                                // Active is compared with the number 1 on a dynamic value, so any
                                // other value skips to the false assignment at the end of the
                                // lambda. A value that cannot be compared throws into the handler
                                // below, with the same result.
                                if (success.Key.Active == 1)
                                {
                                    try
                                    {
                                        if (success.Key.Permission != null)
                                        {
                                            try
                                            {
                                                // Each permission must be present and equal to write
                                                // after lower-casing and trimming, so " Write "
                                                // passes while "read" or a missing categories entry
                                                // fails.
                                                if (TextUtils.HasContent(success.Key.Permission.Orders)         && success.Key.Permission.Orders.ToLower().Trim().Equals("write")       &&
                                                    TextUtils.HasContent(success.Key.Permission.Products)      && success.Key.Permission.Products.ToLower().Trim().Equals("write")    &&
                                                    TextUtils.HasContent(success.Key.Permission.Categories)    && success.Key.Permission.Categories.ToLower().Trim().Equals("write"))
                                                {
                                                    valid = true;
                                                    // This return leaves only the success lambda and
                                                    // skips the false assignment at its end; it does not
                                                    // return from ValidateCredentials.
                                                    return;
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // The numbered warnings tell the nesting levels
                                                // apart in the log. Every exception caught in this
                                                // lambda falls through to the false assignment.
                                                Log.Warning("#6");
                                                Log.Warning(ex);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Warning("#5");
                                        Log.Warning(ex);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Warning("#4");
                                Log.Warning(ex);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("#2");
                        Log.Warning(ex);
                    }
                    // Reached by every success path that did not return early: missing key data,
                    // an inactive key, missing or insufficient permissions, or an exception.
                    valid = false;
                }, (errors, message, parameter) =>
                {
                    try
                    {
                        if (errors != null)
                        {
                            foreach (RakutenError error in errors.Errors)
                            {
                                // Only these five codes set the flag to false. Other codes in the
                                // error reply leave it as it was.
                                if (error.Code == 15 ||
                                    error.Code == 16 ||
                                    error.Code == 18 ||
                                    error.Code == 37 ||
                                    error.Code == 38)
                                {
                                    valid = false;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception while reading the error reply is logged and leaves the flag
                        // unchanged.
                        Log.Warning("#3");
                        Log.Warning(ex);
                    }
                });
                // The returned value is the state of the flag once RequestJson has come back.
                return valid;
            }
            catch (Exception ex)
            {
                Log.Warning("#1");
                Log.Warning(ex);
                // Any exception outside the callbacks, including one thrown by the request itself,
                // makes the key count as invalid.
                return false;
            }
        }
        /// <summary>
        /// A static, read-only list shared by all connector instances, holding lower-case tag names
        /// without angle brackets.
        /// </summary>
        private static readonly List<String> disallowedTags = new List<string>
        {
            "applet",
            "button",
            "fieldset",
            "form",
            "frame",
            "frameset",
            "iframe",
            "input",
            "select",
            "script",
            "style",
            "textarea",
            "xmp",
        };
        /// <summary>
        /// The second tag list, also lower-case. Script and style appear only in the first list and
        /// not here.
        /// </summary>
        private static readonly List<String> onlyAllowedTags = new List<string>
        {
            "a",
            "b",
            "blockquote",
            "br",
            "caption",
            "col",
            "colgroup",
            "div",
            "em",
            "font",
            "h1",
            "h2",
            "h3",
            "h4",
            "h5",
            "h6",
            "hr",
            "i",
            "img",
            "label",
            "li",
            "link",
            "param",
            "object",
            "ol",
            "p",
            "q",
            "s",
            "small",
            "span",
            "strike",
            "strong",
            "table",
            "tbody",
            "td",
            "th",
            "thead",
            "title",
            "tr",
            "u",
            "ul",
        };

        /// <summary>
        /// Only these six carriers have a name here. The value Andere maps to the name Post, and a
        /// lookup for any other carrier finds no entry.
        /// </summary>
        private static readonly Dictionary<VersandDienstleister, string> allowedLogistiker = new Dictionary<VersandDienstleister, string>
        {
            { VersandDienstleister.DHL           , "DHL"          },
            { VersandDienstleister.Hermes        , "Hermes"       },
            { VersandDienstleister.UPS           , "UPS"          },
            { VersandDienstleister.DPD           , "DPD"          },
            { VersandDienstleister.GLS           , "GLS"          },
            { VersandDienstleister.Andere        , "Post"         },
        };
    }
}
