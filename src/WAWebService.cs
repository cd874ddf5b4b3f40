/*
 * Client for a tag service reached over HTTP with a Basic Authorization header, reading and
 * writing tag values through JSON endpoints and, for reads, an XML endpoint as well. Init must run
 * first: it stores the server address, project name and header that every later request reuses,
 * and a failed Init empties the address so the value read and write calls stop with "not init".
 * SetProject changes the project path segment for later calls without logging in again. Failures
 * return null or false and leave a message for GetErrMsg; only WebException is caught, so JSON,
 * XML and number-parsing errors propagate to the caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using System.Net;
using System.Xml;

namespace WAWebServiceInterface
{
    public class WAWebService
    {
        /// <summary>
        /// Complete header value, "Basic " followed by base64 of "user:pwd", built once by Init and
        /// attached to every request.
        /// </summary>
        private string m_Authorization;
        private string m_serverip;
        /// <summary>
        /// Appended as the final path segment of every endpoint except Login.
        /// </summary>
        private string m_Proj;
        /// <summary>
        /// Never set by the constructor, so it is null until some call writes a message.
        /// </summary>
        private string m_ErrMsg;
        private List<WALoginProjInfo> m_ProjList;

        public WAWebService()
        {
            m_Authorization = "";
            m_serverip = "";
            m_ProjList = new List<WALoginProjInfo>();
        }

        /// <summary>
        /// Read this only after a call returned null or false; methods that pass the init check
        /// empty it first, while Init and WAGetTagList leave any earlier message in place when they
        /// succeed.
        /// </summary>
        public string GetErrMsg()
        {
            return m_ErrMsg;
        }

        /// <summary>
        /// Returns true with the body decoded as UTF-8 only for status 200; any other status that
        /// reaches here yields false with a fixed message in ResponseText.
        /// </summary>
        private bool GetResponseText(HttpWebResponse response, out string ResponseText)
        {
            if (HttpStatusCode.OK == response.StatusCode)
            {
                System.IO.Stream resStream = response.GetResponseStream();
                // A negative ContentLength means the server sent no length (for example a chunked
                // reply), so the stream is read to its end instead of into a sized buffer.
                if (response.ContentLength < 0)
                {
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(resStream, Encoding.UTF8))
                    {
                        ResponseText = reader.ReadToEnd();
                    }
                    return true;
                }
                // The buffer is sized to the declared length, e.g. 120 bytes, and filled by
                // repeated reads because one Read may return fewer bytes than asked, such as 80
                // and then 40.
                byte[] byteArray = new byte[response.ContentLength];
                int readAllCount = 0;
                while (readAllCount<response.ContentLength)
                {
                    int readCount = resStream.Read(byteArray, readAllCount, (int)(response.ContentLength- readAllCount));
                    // A zero-byte read means the stream ended early; stopping here avoids looping
                    // forever on a short body.
                    if (readCount <= 0)
                        break;
                    readAllCount += readCount;
                }
                resStream.Close();
                // Only the bytes actually received are decoded, so a body cut off at 80 of 120
                // bytes becomes an 80-byte string rather than trailing zeros.
                ResponseText = Encoding.UTF8.GetString(byteArray, 0, readAllCount);
                return true;
            }           
            ResponseText = "access service error";
            return false;
        }

        

        /// <summary>
        /// Logs in and caches the project list; returns true when the Login reply is 200 and
        /// parses, and on failure empties the server address so later value calls report "not
        /// init".
        /// </summary>
        public bool Init(string serverip,string WaProjName,string user,string pwd)
        {
            m_serverip = serverip;
            m_Proj = WaProjName;
            // Clearing empties the existing list object, so a list a caller got earlier from
            // GetProjectList is emptied too.
            m_ProjList.Clear();
            // For user "a" and pwd "b" the bytes of "a:b" encode to "YTpi", giving the header
            // "Basic YTpi".
            m_Authorization = "Basic " + System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(user + ":" + pwd));
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create ("http://" + serverip + "/WaWebService/Json/Login");
            request.Headers["Authorization"] = m_Authorization;  
            try
            {
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string ResponseText;
                if(GetResponseText(response, out ResponseText))
                {
                    WALoginResult ret = JsonConvert.DeserializeObject<WALoginResult>(ResponseText);
                    // The cached list is replaced by the deserialized one rather than filled, so
                    // earlier references keep the cleared list.
                    m_ProjList = ret.Projects;
                    return true;
                }
                // Emptying the address makes the init checks in the value methods fail fast
                // instead of sending requests with a rejected login.
                m_serverip = "";
                m_ErrMsg = ResponseText;
            }
            catch (WebException webEx)
            {
                m_serverip = "";
                m_ErrMsg = webEx.Message;
            }
            return false;
        }

        /// <summary>
        /// Returns the stored list itself, not a copy; changes by the caller alter what later calls
        /// return.
        /// </summary>
        public List<WALoginProjInfo> GetProjectList()
        {
            return m_ProjList;
        }

        /// <summary>
        /// Takes effect on the URLs of all later calls; the stored authorization header is reused
        /// unchanged.
        /// </summary>
        public void SetProject(string ProjectName)
        {
            m_Proj = ProjectName;
        }

        /// <summary>
        /// Fetches the project's tag names and descriptions with a GET; unlike the value methods it
        /// does not test m_serverip first and does not empty m_ErrMsg on success.
        /// </summary>
        public WAGetTagListResponseObj WAGetTagList()
        {
            
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + m_serverip + "/WaWebService/Json/TagList/"+m_Proj);
            request.ContentType = "application/json";
            request.Method = "GET";
            request.Headers["Authorization"] = m_Authorization;
            try
            {
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string ResponseText;
                if (GetResponseText (response,out ResponseText))
                {
                    return JsonConvert.DeserializeObject<WAGetTagListResponseObj>(ResponseText);
                }
                m_ErrMsg = ResponseText;
            }
            catch (WebException webEx)
            {
                m_ErrMsg = webEx.Message;
            }
            return null;
        }

        /// <summary>
        /// Reads current values of the named tags in one POST; IsTextTag chooses the
        /// GetTagValueText endpoint over GetTagValue, and the parsed reply is returned or null on
        /// failure.
        /// </summary>
        public WAGetValResponseObj GetValueText(string []tagName,bool IsTextTag=false)
        {
            if (m_serverip.Length > 0)
            {
                m_ErrMsg = "";
            }
            else
            {
                m_ErrMsg = "not init";
                return null;
            }
           
            TagValueParamObj param = new TagValueParamObj();
            // A null array throws NullReferenceException here; an empty array still sends a
            // request with an empty Tags list.
            for (int i = 0; i < tagName.Length; i++ )
            {
                param.Tags.Add(new TagValueParam(tagName[i]));
            }
            JsonSerializerSettings settings = new JsonSerializerSettings();
            // Ignoring nulls drops the unset Value, so tag "T1" serializes as
            // {"Name":"T1","Quality":0}; Quality is an int and is always written.
            settings.NullValueHandling = NullValueHandling.Ignore;

            string mydata = JsonConvert.SerializeObject(param, settings);
            byte[] buf = Encoding.UTF8.GetBytes(mydata);
            HttpWebRequest request;
            if (IsTextTag)
            {
                request = (HttpWebRequest)WebRequest.Create("http://" + m_serverip + "/WaWebService/Json/GetTagValueText/" + m_Proj);
            }
            else
            {
                request = (HttpWebRequest)WebRequest.Create("http://" + m_serverip + "/WaWebService/Json/GetTagValue/" + m_Proj);
            }
            
            request.ContentType = "application/json";
            request.Method = "POST";
            request.Headers["Authorization"] = m_Authorization;
            try
            {
                // The body must be written and closed before GetResponse sends the request.
                System.IO.Stream stream = request.GetRequestStream();
                stream.Write(buf, 0, buf.Length);
                stream.Close();
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string ResponseText;
                if (GetResponseText(response, out ResponseText))
                {
                    return JsonConvert.DeserializeObject<WAGetValResponseObj>(ResponseText);
                }
                m_ErrMsg = ResponseText;
            }
            catch (WebException webEx)
            {
                m_ErrMsg = webEx.Message;
            }

            return null;
        }

        /// <summary>
        /// Same read as GetValueText but with an XML body and reply, parsed by hand into the same
        /// response object; the root element name doubles as the URL action.
        /// </summary>
        public WAGetValResponseObj GetValuesByXml(string[] tagName, bool IsTextTag = false)
        {
            if (m_serverip.Length > 0)
            {
                m_ErrMsg = "";
            }
            else
            {
                m_ErrMsg = "not init";
                return null;
            }

            XmlDocument requestxml = new XmlDocument();
            string action;
            if (IsTextTag)
                action = "GetTagValueText";
            else
                action = "GetTagValue";
            XmlElement root = requestxml.CreateElement(action);
            requestxml.AppendChild(root);

            XmlElement tagsnode = requestxml.CreateElement("Tags");
            root.AppendChild(tagsnode);
            for (int i=0;i<tagName.Length;i++)
            {
                // Each name becomes <TagName><Name>T1</Name></TagName> under <Tags>, giving e.g.
                // <GetTagValue><Tags><TagName><Name>T1</Name></TagName></Tags></GetTagValue>.
                tagsnode.AppendChild(requestxml.CreateElement("TagName")).AppendChild(requestxml.CreateElement("Name")).InnerText = tagName[i];
            }

            
            byte[] buf = Encoding.UTF8.GetBytes(requestxml.OuterXml);
            
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + m_serverip + "/WaWebService/" + action + "/" + m_Proj);           

            request.ContentType = "text/xml";
            request.Method = "POST";
            request.Headers["Authorization"] = m_Authorization;
            try
            {
                System.IO.Stream stream = request.GetRequestStream();
                stream.Write(buf, 0, buf.Length);
                stream.Close();
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string ResponseText;
                if (GetResponseText(response, out ResponseText))
                {
                    XmlDocument responsexml = new XmlDocument();
                    // With no resolver, LoadXml does not fetch external DTDs or entities named in
                    // the reply.
                    responsexml.XmlResolver = null;
                    responsexml.LoadXml(ResponseText);
                    WAGetValResponseObj ret = new WAGetValResponseObj();
                    // Set before parsing so every early null return below leaves this message; it
                    // is emptied again only once all values are read.
                    m_ErrMsg = "parse result xml error";
                    // The reply root must carry the same name as the request root, and Result must
                    // hold both Ret and Total.
                    XmlNode responseNode = responsexml.SelectSingleNode(action);
                    if (responseNode == null)
                        return null;
                    XmlNode result = responseNode.SelectSingleNode("Result");
                    if (result == null)
                        return null;
                    XmlNode ret_node = result.SelectSingleNode("Ret");
                    if (ret_node == null)
                        return null;
                    XmlNode total_node = result.SelectSingleNode("Total");
                    if (total_node == null)
                        return null;
                    ret.Result = new WAGetValResult();
                    // Non-numeric Ret or Total text throws FormatException, which is not caught
                    // here.
                    ret.Result.Ret = int.Parse(ret_node.InnerText);
                    ret.Result.Total = int.Parse(total_node.InnerText);

                    XmlNode values_node = responseNode.SelectSingleNode("Values");
                    if (values_node == null)
                        return null;
                    ret.Values = new List<WAGetValValue>();
                    // Each child of Values is one tag; a child lacking Name, Value or Quality
                    // throws NullReferenceException, and a non-numeric Quality throws
                    // FormatException.
                    for(int i=0;i<values_node.ChildNodes.Count;i++)
                    {
                        XmlNode xmlvalue = values_node.ChildNodes[i];
                        WAGetValValue value = new WAGetValValue(xmlvalue.SelectSingleNode("Name").InnerText,
                        xmlvalue.SelectSingleNode("Value").InnerText,
                        int.Parse(xmlvalue.SelectSingleNode("Quality").InnerText));
                        ret.Values.Add(value);
                    }
                    m_ErrMsg = "";
                    return ret;
                }
                m_ErrMsg = ResponseText;
            }
            catch (WebException webEx)
            {
                m_ErrMsg = webEx.Message;
            }

            return null;
        }

        /// <summary>
        /// Writes one tag through SetTagValue; returns true only when the reply parses and its Ret
        /// is 0.
        /// </summary>
        public bool SetValueNumeric(string tagName,string tagVal)
        {
            if (m_serverip.Length > 0)
            {
                m_ErrMsg = "";
            }
            else
            {
                m_ErrMsg = "not init";
                return false;
            }
            
            TagValueParamObj param = new TagValueParamObj();
            // The value stays a string, so tag "T" with "12.5" becomes
            // {"Tags":[{"Name":"T","Value":"12.5","Quality":0}]}; a null tagVal is dropped from
            // the JSON by the null setting.
            param.Tags.Add(new TagValueParam(tagName,tagVal));
            

            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.NullValueHandling = NullValueHandling.Ignore;

            string mydata = JsonConvert.SerializeObject(param, settings);
            byte[] buf = Encoding.UTF8.GetBytes(mydata);
            
            
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + m_serverip + "/WaWebService/Json/SetTagValue/"+m_Proj);
            
            request.ContentType = "application/json";
            request.Method = "POST";
            request.Headers["Authorization"] = m_Authorization;
            try
            {
                System.IO.Stream stream = request.GetRequestStream();
                stream.Write(buf, 0, buf.Length);
                stream.Close();
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string ResponseText;
                if (GetResponseText(response, out ResponseText))
                {
                    WASetValResponseObj ret = JsonConvert.DeserializeObject<WASetValResponseObj>(ResponseText);
                    // An HTTP 200 alone is not success; the body's Ret code decides.
                    if (ret.Ret == 0)
                    {
                        return true;
                    }                        
                    m_ErrMsg = "set value failed";
                }
                else
                {
                    m_ErrMsg = ResponseText;
                }
            }
            catch (WebException webEx)
            {
                m_ErrMsg = webEx.Message;
            }
            return false;
        }

        /// <summary>
        /// Writes several tags in one request, pairing tagNames[i] with tagVals[i].
        /// </summary>
        public bool SetValuesNumeric(string[] tagNames, string[] tagVals)
        {
            if (m_serverip.Length > 0)
            {
                m_ErrMsg = "";
            }
            else
            {
                m_ErrMsg = "not init";
                return false;
            }

            // Length 2 against 3, or two empty arrays, fail here without a request; null arrays
            // throw NullReferenceException instead.
            if (tagNames.Length != tagVals.Length || tagNames.Length==0)
            {
                m_ErrMsg = "parameter error";
                return false;
            }
            TagValueParamObj param = new TagValueParamObj();
            for (int i=0;i<tagNames.Length;i++)
            {
                param.Tags.Add(new TagValueParam(tagNames[i],tagVals[i]));
            }

            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.NullValueHandling = NullValueHandling.Ignore;

            string mydata = JsonConvert.SerializeObject(param, settings);

            byte[] buf = Encoding.UTF8.GetBytes(mydata);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + m_serverip + "/WaWebService/Json/SetTagValue/" + m_Proj);

            request.ContentType = "application/json";
            request.Method = "POST";
            request.Headers["Authorization"] = m_Authorization;

            try
            {
                System.IO.Stream stream = request.GetRequestStream();
                stream.Write(buf, 0, buf.Length);
                stream.Close();
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string ResponseText;
                if (GetResponseText(response, out ResponseText))
                {
                    WASetValResponseObj ret = JsonConvert.DeserializeObject<WASetValResponseObj>(ResponseText);
                    if (ret.Ret == 0)
                    {
                        return true;
                    }
                    m_ErrMsg = "set value failed";
                }
                else
                {
                    m_ErrMsg = ResponseText;
                }
            }
            catch (WebException webEx)
            {
                m_ErrMsg = webEx.Message;
            }
            return false;
        }

        /// <summary>
        /// Builds the same body as SetValueNumeric; only the SetTagValueText endpoint differs.
        /// </summary>
        public bool SetValueText(string tagName,string tagValue)
        {
            if (m_serverip.Length>0)
            {
                m_ErrMsg = "";
            }
            else
            {
                m_ErrMsg = "not init";
                return false;
            }

            TagValueParamObj param = new TagValueParamObj();
            param.Tags.Add(new TagValueParam(tagName,tagValue));

            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.NullValueHandling = NullValueHandling.Ignore;
           
            string mydata = JsonConvert.SerializeObject(param, settings);
            byte[] buf = Encoding.UTF8.GetBytes(mydata);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + m_serverip + "/WaWebService/Json/SetTagValueText/" + m_Proj);

            request.ContentType = "application/json";
            request.Method = "POST";
            request.Headers["Authorization"] = m_Authorization;
            try
            {
                System.IO.Stream stream = request.GetRequestStream();
                stream.Write(buf, 0, buf.Length);
                stream.Close();
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string ResponseText;
                if (GetResponseText(response, out ResponseText))
                {
                    WASetValResponseObj ret = JsonConvert.DeserializeObject<WASetValResponseObj>(ResponseText);
                    if (ret.Ret == 0)
                    {
                        return true;
                    }
                   
                    m_ErrMsg = "set value failed";
                }
                else
                {
                    m_ErrMsg = ResponseText;
                }
            }
            catch (WebException webEx)
            {
                m_ErrMsg = webEx.Message;
            }
            return false;
        }

        /// <summary>
        /// Batch form of SetValueText: same pairing and parameter checks as SetValuesNumeric, sent
        /// to SetTagValueText.
        /// </summary>
        public bool SetValuesText(string[] tagNames, string[] tagVals)
        {
            if (m_serverip.Length > 0)
            {
                m_ErrMsg = "";
            }
            else
            {
                m_ErrMsg = "not init";
                return false;
            }

            // Matching, non-zero lengths are required so every name has exactly one value at the
            // same index.
            if (tagNames.Length != tagVals.Length || tagNames.Length == 0)
            {
                m_ErrMsg = "parameter error";
                return false;
            }
            TagValueParamObj param = new TagValueParamObj();
            for (int i = 0; i < tagNames.Length; i++)
            {
                param.Tags.Add(new TagValueParam(tagNames[i], tagVals[i]));
            }

            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.NullValueHandling = NullValueHandling.Ignore;

            string mydata = JsonConvert.SerializeObject(param, settings);

            byte[] buf = Encoding.UTF8.GetBytes(mydata);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + m_serverip + "/WaWebService/Json/SetTagValueText/" + m_Proj);

            request.ContentType = "application/json";
            request.Method = "POST";
            request.Headers["Authorization"] = m_Authorization;

            try
            {
                System.IO.Stream stream = request.GetRequestStream();
                stream.Write(buf, 0, buf.Length);
                stream.Close();
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string ResponseText;
                if (GetResponseText(response, out ResponseText))
                {
                    WASetValResponseObj ret = JsonConvert.DeserializeObject<WASetValResponseObj>(ResponseText);
                    if (ret.Ret == 0)
                    {
                        return true;
                    }
                    m_ErrMsg = "set value failed";
                }
                else
                {
                    m_ErrMsg = ResponseText;
                }
            }
            catch (WebException webEx)
            {
                m_ErrMsg = webEx.Message;
            }
            return false;
        }
    }
}
