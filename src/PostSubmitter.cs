/*
 * Sends an HTTP request built from a name/value collection, optional file byte arrays or a raw
 * byte buffer, and returns the response. Callers set the URL, items, files and Type, then call
 * Post for the body as UTF-8 text or PostEx for the response stream. PostEx builds the body text,
 * either multipart with base64 file parts or an ampersand-joined query string. PostData appends
 * that text to the URL for Get, or writes it as the request body via m_raw, which PostRaw expects
 * SetRawFromString to have filled.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.IO;
using System.Web;
using System.Text;
using System.Security.Permissions;

namespace SoltaDor
{
  public class PostSubmitter
  {
    /// <summary>
    /// Request type enumerator
    /// if request is a file we use multipart/form-data 
    /// if we just posting a key/value pair we use 
    /// application/x-www-form-urlencoded
    /// </summary>
    public enum PostTypeEnum
    {
      Get,
      Post,
      PostMultipart,
      PostRaw
    };

   /// <summary>
   /// Defaults to Get, the first enum member, until Type is set.
   /// </summary>
   private PostTypeEnum m_type;
   /// <summary>
   /// Overwritten by PostData for Post and PostMultipart and sent unchanged for PostRaw.
   /// </summary>
   private byte[] m_raw;
   private string m_url = String.Empty;
   private NameValueCollection m_values = new NameValueCollection();
   private System.Collections.Generic.List<byte[]> m_files = new System.Collections.Generic.List<byte[]>();

    public PostSubmitter()
    {
    }

    public PostSubmitter(string url) : this()
    {
      this.m_url = url;
    }

    public PostSubmitter(string url, NameValueCollection values) : this(url)
    {
      this.m_values = values;
    }

    public string Url
    {
      get { return m_url; }
      set { m_url = value; }
    }

    public NameValueCollection PostItems
    {
      get { return m_values; }
      set { m_values = value; }
    }

    public System.Collections.Generic.List<byte[]> PostFiles
    {
      get { return m_files; }
      set { m_files = value; }
    }

    public PostTypeEnum Type
    {
      get { return m_type; }
      set { m_type = value; }
    }

    /// <summary>
    /// Disposing the reader also closes the response stream from PostEx.
    /// </summary>
    public string Post()
    {
        using (StreamReader sr = new System.IO.StreamReader(PostEx(), Encoding.UTF8))
        {
            return sr.ReadToEnd();
        }
    }

    /// <summary>
    /// The caller owns the returned stream and must dispose it.
    /// </summary>
    public Stream PostEx()
    {
        // build key/value pairs
        var sb = new StringBuilder();

        if (m_type == PostTypeEnum.PostMultipart)
        {
            // It is the boundary declared in PostData's Content-Type with two leading dashes, so
            // both must change together.
            var seperator = "--gc0p4Jq0M2Yt08j34c0p";
            for (var i = 0; i < m_values.Count; i++)
            {
                sb.AppendLine(seperator);
                sb.AppendLine(String.Format("Content-Disposition: form-data; name=\"{0}\"", m_values.GetKey(i)));
                sb.AppendLine();
                sb.AppendLine(m_values[i]);
            }
            var fileNum = 0;
            foreach (var rawData in m_files)
            {
                sb.AppendLine(seperator);
                // Files are named by list position, so the first is field file0 with filename
                // file0.zip.
                sb.AppendLine(String.Format("Content-Disposition: file; name=\"file{0}\"; filename=\"file{1}.zip\"",
                                            fileNum, fileNum));
                sb.AppendLine("Content-Transfer-Encoding: base64");
                sb.AppendLine("Content-Type: application/octet-stream");
                sb.AppendLine();
                // InsertLineBreaks wraps the base64 text every 76 characters, and the next
                // AppendLine ends the last line.
                sb.Append(Convert.ToBase64String(rawData, Base64FormattingOptions.InsertLineBreaks));
                sb.AppendLine();
                fileNum++;
            }
            // The closing delimiter ends in two dashes.
            sb.AppendLine(seperator + "--");
            sb.AppendLine();
        }
        else
        {
            // Keys go in verbatim and only values are encoded, so a=1 and b="x y" give a=1&b=x+y;
            // PostRaw builds this too but then ignores it.
            for (var i = 0; i < m_values.Count; i++)
            {
                EncodeAndAddItem(ref sb, m_values.GetKey(i), m_values[i]);
            }
        }

        // create POST data and convert it to a byte array
        return PostData(m_url, sb.ToString());
    }

    public string Post(string url)
    {
      this.m_url = url;
      return Post();
    }

    /// <summary>
    /// Replaces the whole item collection before setting the URL and sending.
    /// </summary>
    public string Post(string url, NameValueCollection values)
    {
      this.m_values = values;
      return Post(url);
    }

    private Stream PostData(string url, string postData)
    {
      HttpWebRequest webRequest = null;

      //is Get type request
      if (m_type == PostTypeEnum.Get)
      {
        // The encoded pairs become the query string, so a URL u becomes u?a=1&b=x+y and no body is
        // sent.
        Uri uri = new Uri(url + "?" + postData);
        webRequest = (HttpWebRequest)WebRequest.Create(uri);
        webRequest.Method = "GET";
      }
      //it is POST request
      else
      {
        Uri uri = new Uri(url);
        webRequest = (HttpWebRequest)WebRequest.Create(uri);
        webRequest.Method = "POST";

        //if post type is application/x-www-form-urlencoded
        if (m_type == PostTypeEnum.Post)
        {
          webRequest.ContentType = "application/x-www-form-urlencoded";

          //convert input string in to byte array
          System.Text.UTF8Encoding utf = new System.Text.UTF8Encoding();
          m_raw = utf.GetBytes(postData);
        }
        else if (m_type == PostTypeEnum.PostMultipart)
        {
          webRequest.ContentType = "multipart/form-data; boundary=gc0p4Jq0M2Yt08j34c0p";

          //convert input string in to byte array
          System.Text.UTF8Encoding utf = new System.Text.UTF8Encoding();
          m_raw = utf.GetBytes(postData);
        }

        // For PostRaw neither branch above runs, so m_raw keeps its earlier bytes and no
        // Content-Type is set.
        webRequest.ContentLength = m_raw.Length;
        // Bodies over 5,000,000 bytes get a timeout of 30 minutes, 1,800,000 ms.
        if (webRequest.ContentLength > 5*1000*1000)
        {
            webRequest.Timeout = 30 * 60 * 1000;
        }

        //create stream writer and write POST data in to it
        using (Stream s = webRequest.GetRequestStream())
        {
          s.Write(m_raw, 0, m_raw.Length);
        }
      }

      // GetResponse throws WebException for error status codes, so failures reach the caller of
      // Post or PostEx.
      var webResponse = (HttpWebResponse)webRequest.GetResponse();
      return webResponse.GetResponseStream();
    }

    /// <summary>
    /// method builds HTTP Request data
    /// </summary>
    /// <param name="baseRequest"></param>
    /// <param name="key"></param>
    /// <param name="dataItem"></param>
    private void EncodeAndAddItem(ref StringBuilder baseRequest, string key, string dataItem)
    {
      if (baseRequest == null)
      {
        baseRequest = new StringBuilder();
      }
      // The first pair gets no separator, and every later pair is preceded by an ampersand.
      if (baseRequest.Length != 0)
      {
        baseRequest.Append("&");
      }
      baseRequest.Append(key);
      baseRequest.Append("=");
      baseRequest.Append(HttpUtility.UrlEncode(dataItem));
    }

    /// <summary>
    /// value used for PostRaw PostTypeEnum
    /// if used it will overwrite everything else in POST
    /// </summary>
    private byte[] Raw
    {
      get { return m_raw; }
      set { m_raw = value; }
    }

    /// <summary>
    /// ASCII encoding replaces each non-ASCII character with a question mark.
    /// </summary>
    public void SetRawFromString(string p)
    {
      ASCIIEncoding enc = new ASCIIEncoding();
      m_raw = enc.GetBytes(p);
    }

  }
}
