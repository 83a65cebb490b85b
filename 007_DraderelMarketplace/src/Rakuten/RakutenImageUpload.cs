/*
 * Uploads one product image to the marketplace API as a multipart HTTP POST that is built by hand
 * and sent over a raw TCP socket. OnCreate loads the shop settings and API key, builds the whole
 * request in memory and opens the socket. Write then sends that buffer in chunks and returns false
 * once it is drained, and Finish reads the reply, records success or error for the article image
 * and decides whether to retry. HostInPath is saved in the shop settings, chooses the request-line
 * form and is flipped whenever a network write fails. Failed attempts return this same instance
 * until count reaches retry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Properties;
using Draderel.Common.Settings.Access;
using Draderel.Common.Settings.Shops;
using Draderel.Common.Upload;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Utils;

namespace Draderel.Marketplace.Rakuten
{
  public class RakutenImageUpload : LinkedUploadTask
  {
    /// <summary>
    /// Relative API method; the request line puts it after "/merchants/".
    /// </summary>
    private const string Method = "products/addProductImage";
    private readonly UShop shop;
    private string apiKey;
    private readonly Artikel artikel;
    private readonly ResultTask<ArtikelBild> task;
    private readonly ArtikelBild artikelBild;
    /// <summary>
    /// Failed attempts so far, raised by HandleError; the ten-image limit sets it straight to retry
    /// so that no further attempt follows.
    /// </summary>
    private int count;
    private readonly int retry;
    private readonly Dictionary<string, object> parameters;
    private Stream outStream;
    private Stream netStream;
    private readonly int taskID;
    /// <summary>
    /// Shared by all instances, so each task gets the next sequential taskID.
    /// </summary>
    static int taskCount;
    private RakutenShopSettings settings;
    /// <summary>
    /// Time of the first Write of an attempt, used only for the duration log; OnCreate and Dispose
    /// clear it.
    /// </summary>
    private DateTime? start;
    private bool hostInPath;


    /// <summary>
    /// The setter also saves the flag into the shop settings, and failures are only logged. If
    /// settings has not been loaded yet, the resulting exception is logged as well and only the
    /// field changes.
    /// </summary>
    public bool HostInPath {
      get { return hostInPath; }
      set {
        hostInPath = value;
        try {
          settings.HostInPath = hostInPath;
          DatabaseConnector.DoWith(unicorn => unicorn.SaveSettings("RakutenImageUpload", shop, settings, false),
                                   new UnicornLogin());
        } catch(Exception e) {
          Log.Verbose(e);
        }
      }
    }

    /// <summary>
    /// The image comes from task.Item. The parameters dictionary is later written into the body,
    /// and a "key" entry is added to it if missing, so the caller's dictionary is changed.
    /// </summary>
    public RakutenImageUpload(UShop shop, Artikel artikel, ResultTask<ArtikelBild> task, int retry, Dictionary<string, object> parameters)
    {
      this.shop = shop;
      this.artikel = artikel;
      this.task = task;
      this.artikelBild = task.Item;
      this.retry = retry;
      this.parameters = parameters;
      taskID = taskCount++;
    }

    public override void OnCreate() {
      Log.Info("Uploading RakutenImage {0} (attemp {1})", artikelBild, count);

      // Resets the timer so that each attempt times only its own upload.
      start = null;

      DatabaseConnector.DoWith(unicorn => { settings = unicorn.LoadSettings(shop, false).To<RakutenShopSettings>(); },
                               new UnicornLogin());


      // The key must be set before CreateBodyStream runs, because that method inserts it into the
      // form parameters.
      apiKey = settings.Access.To<RakutenAccess>().GetValidKey();
      // Assigns the field rather than the property so the loaded value is not saved straight back.
      hostInPath = settings.HostInPath;
      // The request is built and the socket opened only when image bytes exist.
      if(artikelBild.Image != null) {
        string host = "webservice.rakuten.de";
        int port = 80;


        string basicAuth = null;

        // With a proxy configured, the socket goes to the proxy, on port 80 when no proxy port is
        // set. A forward proxy generally expects the absolute URL form that HostInPath selects.
        if(ProxyUtils.Host != null) {
          host = ProxyUtils.Host;
          port = ProxyUtils.Port ?? port;
        }

        IPAddress[] addresses = Dns.GetHostAddresses(host);
        const string boundary = "----WebKitFormBoundaryuDEQbIwmU8a497Fm";
        const string name = "image";

        // The body is built first because the header needs its exact length; the file name is a
        // timestamp down to the millisecond.
        Stream bodyStream = CreateBodyStream(boundary, name, string.Format("image-{0:yyyy-MM-dd HH:mm:ss:fff}", DateTime.Now), "image/jpeg", new MemoryStream(artikelBild.Image));
        Stream headerStream = CreateHeaderStream(Method, bodyStream.Length, boundary, basicAuth);

        // Header and body are merged into one rewound buffer, which Write then reads from.
        outStream = new MemoryStream();
        headerStream.CopyTo(outStream);
        bodyStream.CopyTo(outStream);
        outStream.Position = 0;

        if(addresses.Length == 0) {
          throw new IOException("Could not resolve host webservice.rakuten.de");
        }

        // Only the first resolved address is tried.
        var socket = new Socket(addresses[0].AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        socket.Connect(new IPEndPoint(addresses[0], port));
        // ownsSocket is true, so disposing netStream also closes the socket.
        netStream = new NetworkStream(socket, true);
      }
    }

    /// <summary>
    /// Exceptions from closing the streams are swallowed so Dispose always finishes clearing the
    /// state.
    /// </summary>
    public override void Dispose() {
      base.Dispose();
      apiKey = null;
      if(outStream != null) {
        try {
          outStream.Dispose();
          outStream = null;
        } catch {
        }
      }
      if(netStream != null) {
        try {
          netStream.Dispose();
          netStream = null;
        } catch {
        }
      }
      settings = null;
      start = null;
    }

    /// <summary>
    /// Writes the request line and headers, ending with the blank line that separates them from the
    /// body. Proxy-Authorization is sent only for a basicAuth of two or more characters, as Base64
    /// of its UTF-8 bytes.
    /// </summary>
    private Stream CreateHeaderStream(string method, long contentLength, string boundary, string basicAuth) {
      var stream = new MemoryStream();
      var writer = new StreamWriter(stream);
      // With false the target is "/merchants/products/addProductImage?format=json"; with true the
      // same path is prefixed by scheme and host.
      writer.WriteLine(!HostInPath ? "POST /merchants/{0}?format=json HTTP/1.1" : "POST http://webservice.rakuten.de/merchants/{0}?format=json HTTP/1.1", method);
      writer.WriteLine("Host: webservice.rakuten.de");
      writer.WriteLine("Connection: keep-alive");
      writer.WriteLine("Content-Length: {0}", contentLength);
      writer.WriteLine("Content-Type: multipart/form-data; boundary={0}", boundary);
      if(basicAuth.HasContent() && basicAuth.Length > 1) {
        writer.WriteLine("Proxy-Authorization: Basic {0}", Convert.ToBase64String(Encoding.UTF8.GetBytes(basicAuth)));
      }

      writer.WriteLine();
      writer.Flush();
      stream.Position = 0;

      return stream;
    }

    /// <summary>
    /// Builds the multipart body: one text part per non-null parameter, serialized by
    /// RakutenConnector.RakutenSerializer, then the file part, then the closing delimiter ending in
    /// "--".
    /// </summary>
    private Stream CreateBodyStream(string boundary, string name, string fileName, string fileMime, Stream file) {
      var stream = new MemoryStream();
      var writer = new StreamWriter(stream, Encoding.Default);

      if(!parameters.ContainsKey("key")) {
        parameters["key"] = apiKey;
      }

      foreach(var key in parameters.Keys) {
        object value = parameters[key];
        if(value != null) {
          writer.WriteLine("--" + boundary);
          writer.WriteLine("Content-Disposition: form-data; name=\"{0}\"", key);
          writer.WriteLine();
          writer.WriteLine(RakutenConnector.RakutenSerializer(value));
        }
      }

      writer.WriteLine("--" + boundary);
      writer.WriteLine("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"", name, fileName);
      writer.WriteLine("Content-Type: {0}", fileMime);
      writer.WriteLine();
      // Flushing before copying raw bytes keeps the buffered part headers ahead of the image data
      // in the stream.
      writer.Flush();

      file.CopyTo(stream);

      // Ends the file part and closes the multipart body.
      writer.WriteLine();
      writer.WriteLine("--" + boundary + "--");
      writer.Flush();

      stream.Position = 0;
      return stream;
    }

    /// <summary>
    /// Sends at most the given number of bytes from the request buffer and returns whether anything
    /// was sent. On a socket or IO failure it flips HostInPath and rethrows, so the next attempt
    /// uses the other request-line form.
    /// </summary>
    public override bool Write(int bytes) {
      if(!start.HasValue) {
        start = DateTime.Now;
      }
      bool something = false;
      var buffer = new byte[bytes];
      int uploaded = outStream.Read(buffer, 0, bytes);
      if(uploaded > 0) {
        something = true;

        try {
          netStream.Write(buffer, 0, uploaded);
        } catch(SocketException) {
          ChangeHostInPath("SocketException");
          throw;
        } catch(IOException) {
          ChangeHostInPath("IOException");
          throw;
        }
      } else {
        // Reached once the buffer is exhausted; logs the image size and the elapsed time.
        Log.Verbose("Uploaded {0} ({1} bytes) in {2} seconds", artikelBild, (artikelBild.Image ?? new byte[0]).Count(), (DateTime.Now - start.Value).Seconds);
      }
      return something;
    }

    private void ChangeHostInPath(string problem) {
      HostInPath = !HostInPath;
      Log.Verbose("{0} on writing netstream, try next images with host in path: {1}", problem, HostInPath ? "active" : "inactive");
    }

    /// <summary>
    /// Collects the reply as ASCII in 4096-byte reads and tries TryParse after each chunk,
    /// returning as soon as a complete 200 response parses. A parse failure or a non-200 status is
    /// logged and reading goes on until the stream ends.
    /// </summary>
    private static RakutenResultWrapper Read(Stream from) {
      if(from != null) {
        int length = 1;
        var buffer = new byte[4096];
        var answer = new StringBuilder();
        string basicAnswer = string.Empty;
        RakutenResultWrapper wrapper = null;
        while(length > 0) {
          length = from.Read(buffer, 0, buffer.Length);
          answer.Append(Encoding.ASCII.GetString(buffer, 0, length));
          basicAnswer = answer.ToString();

          if(basicAnswer.HasContent()) {
            try {
              RakutenResultWrapper wrap = TryParse(basicAnswer);
              if(wrap != null) {
                return wrap;
              }
            } catch(Exception e) {
              try {
                // A case-insensitive match on the server's limit message builds a synthetic
                // failure with code 1120, which Finish treats as the ten-image limit.
                if(basicAnswer.HasContent() && basicAnswer.ToLower().Contains("maximale") && basicAnswer.ToLower().Contains("anzahl") && basicAnswer.ToLower().Contains("bildern")) {
                  Log.Info("Rakuten: reached maximum imagecount (10), stop transfer.");
                  wrapper = new RakutenResultWrapper();
                  wrapper.Result = new RakutenResult();
                  wrapper.Result.SuccessRaw = -1;
                  wrapper.Result.ErrorsRaw = new RakutenErrors();
                  wrapper.Result.ErrorsRaw.Errors = new List<RakutenError>();
                  wrapper.Result.ErrorsRaw.Errors.Add(new RakutenError {
                    Code = 1120,
                    Message = "Die maximale Anzahl von 10 Bildern ist erreicht",
                    Help = "http://webservice.rakuten.de/documentation/method/add_product_image"
                  });
                  // Stops reading; the synthetic wrapper is returned after the loop.
                  break;
                }
                Log.Warning("Could not read image rakuten response");
                Log.Warning(e);
                Log.Warning("Response was: {0}", basicAnswer ?? string.Empty);
              } catch(Exception ex) {
                Log.Warning(ex);
              }
            }
          }
        }

        if(wrapper != null) {
          return wrapper;
        }

        basicAnswer = answer.ToString();
        if(!basicAnswer.HasContent()) {
          return null;
        }

        return JsonConvert.DeserializeObject<RakutenResultWrapper>(basicAnswer);
      }

      return null;
    }

    /// <summary>
    /// Returns null until the blank line ending the headers has arrived, throws when the status
    /// line lacks "200 OK", and otherwise deserializes the rest. For example, with "HTTP/1.1 200
    /// OK\r\n\r\n{...}" the JSON starts 4 characters after the index found.
    /// </summary>
    private static RakutenResultWrapper TryParse(string text) {
      int headerEnd = text.IndexOf("\r\n\r\n");
      if(headerEnd > 0) {
        string head = text.Substring(0, headerEnd);

        if(!head.Contains("200 OK")) {
          throw new Exception(String.Format("Server responded not with 200 OK:\n{0}", head));
        }
        string body = text.Substring(headerEnd + 4);

        return JsonConvert.DeserializeObject<RakutenResultWrapper>(body);
      }

      return null;
    }

    /// <summary>
    /// A successful reply stores the returned ImageId as the image's ShopId and records success
    /// with its hash. Any other outcome records an error and goes through HandleError, and
    /// exceptions here also end in HandleError.
    /// </summary>
    public override IUploadTask Finish() {
      try {
        var result = Read(netStream);

        // A missing reply or result counts as one failed attempt.
        if(result != null && result.Result != null) {
          RakutenResult rakutenResult = result.Result;
          return DatabaseConnector.DoWith(unicorn => {
            if(rakutenResult.Success == RakutenSuccess.Success) {
              artikelBild.ShopId = rakutenResult.ImageId;

              UArtikel.Success(unicorn, shop, artikel, artikelBild, artikelBild.Hash ?? string.Empty, true);
              return base.Finish();
            } else {
              if(rakutenResult.Success == RakutenSuccess.Empty) {
                Log.Warning("Empty response from rakuten after uploading image");
              }

              string errorDescription = "No error specified";
              if(rakutenResult.Errors != null && rakutenResult.Errors.Count > 0) {
                errorDescription = rakutenResult.Errors.Implode("\n");
                if(rakutenResult.Errors.Any(error => error.Code == 1120)) {
                  // Count is set to retry before the ImageException is thrown. The outer catch
                  // then calls HandleError, which raises count past retry and hands off to the
                  // base handler instead of retrying.
                  count = retry;
                  task.OnError(ItemError.Artikel.Bilder.Max10PicturesAllowed.ToList());
                  UArtikel.Error(unicorn, shop, artikel, artikelBild, ErrorValue.ApiError, ItemError.Artikel.Bilder.Max10PicturesAllowed.Message, new List<long>{ItemError.Artikel.Bilder.Max10PicturesAllowed.Code}, false);
                  throw new ImageException(ItemError.Artikel.Bilder.Max10PicturesAllowed.Message);
                }
              }
              UArtikel.Error(unicorn, shop, artikel, artikelBild, ErrorValue.ErrorOnUpload, errorDescription, new List<long>{-1}, false);
              return HandleError(null);
            }
          }, new UnicornLogin());
        } else {
          Log.Warning("Empty response from rakuten after uploading image");
          return HandleError(null);
        }
      } catch(KeyNotFoundException ex) {
        Log.Warning("Could not read unicorn login data from registry");
        Log.Warning(ex);
        return HandleError(ex);
      } catch(DatabaseException ex) {
        Log.Warning("Could not connect to database");
        Log.Warning(ex);
        return HandleError(ex);
      } catch(Exception ex) {
        Log.Warning("Could upload rakuten image");
        Log.Warning(ex);
        return HandleError(ex);
      }
    }

    /// <summary>
    /// Records a technical error and reloads the settings, which brings in any saved HostInPath
    /// change, before applying the retry rule.
    /// </summary>
    public override IUploadTask HandleExeption(Exception e) {
      DatabaseConnector.DoWith(unicorn => {
                                 UArtikel.Error(unicorn, shop, artikel, artikelBild, ErrorValue.TechnicalError, e.Message, new List<long> { -1 }, false);
                                 settings = unicorn.LoadSettings(shop, false).To<RakutenShopSettings>();
                               },
                               new UnicornLogin());
      return HandleError(e);
    }
    /// <summary>
    /// Returns this while attempts remain; for example, with retry 3 the first two failures give
    /// another attempt and the third goes to the base handler. That handler always receives a
    /// non-null exception.
    /// </summary>
    private IUploadTask HandleError(Exception e) {
      count++;
      if(count < retry) {
        return this;
      }
      return base.HandleExeption(e ?? new Exception());
    }
  }
}
