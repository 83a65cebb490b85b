/*
 * Reads an XML API reply into a success value and optional paging data. Read unwraps the "result"
 * node, casts its "success" value to the enum and, on success, looks for a "paging" block in any
 * collection child. Missing keys and format or cast errors are swallowed and leave the properties
 * partly set. Read and Error both always return false.
 */
using SuccessValue = Draderel.Marketplace.Rakuten.RakutenSuccess;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Draderel.Utils;

namespace Draderel.Marketplace.Rakuten
{
  public class Paging
  {
    public int Total { get; internal set; }
    public int Page { get; internal set; }
    public int Pages { get; internal set; }
    public int PerPage { get; internal set; }
  }

  public class RakutenResponse : IResponseReader
  {
    public Uri Url { get; private set; }
    public SuccessValue Success { get; private set; }
    public Paging Paging { get; private set; }
    public XmlResult Result { get; private set; }

    int retryCount = 6;

    public bool Read(string url, string response) {
      System.Xml.XmlReader reader = System.Xml.XmlReader.Create(new StringReader(response));
      Result = XmlResult.Create(reader);

      if(Result == null) {
        // This check runs outside the try, so a null parse result reaches the caller.
        throw new NullReferenceException("Result must not be null");
      }

      try {
        Result = Result["result"];
        // The node value is unboxed as long first, because a direct cast of the boxed object to
        // the enum would fail.
        Success = (SuccessValue)(long)Result["success"];

        switch(Success) {
          case SuccessValue.Success:
            foreach(var key in Result.Keys) {
              // If several collections hold paging data, the last one read is kept.
              if(Result[key].Type == ResultType.IEnumerable && Result[key].Contains("paging")) {
                XmlResult paging = Result[key]["paging"];
                Paging = new Paging {
                  Total = (int) (long) paging["total"],
                  Page = (int) (long) paging["page"],
                  Pages = (int) (long) paging["pages"],
                  PerPage = (int) (long) paging["per_page"]
                };
              }
            }
            break;
          case SuccessValue.Error:
            break;
          case SuccessValue.Empty:
            break;
          default:
            break;
        }

      } catch(System.InvalidOperationException) {
      } catch(IndexOutOfRangeException) {
      } catch(System.Collections.Generic.KeyNotFoundException) {
      } catch(FormatException) {
      }
      return false;
    }

    public bool Error(string url, Exception e) {
      return false;
    }
  }
}
