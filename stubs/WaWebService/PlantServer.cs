// Stand-in for the plant's web service server, which can't be had here: it answers the
// HTTP routes that src/WAWebService.cs calls from projects and tags held in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using Newtonsoft.Json;
using WAWebServiceInterface;

namespace WaWebServiceStub
{
    public class PlantTag : WATagListItem
    {
        public string Value { get; set; }
        public bool IsText { get; set; }
    }

    public class PlantProject : WALoginProjInfo
    {
        public List<PlantTag> Tags { get; set; }
    }

    public class PlantServer
    {
        private HttpListener m_Listener;
        private List<PlantProject> m_Projects;
        private string m_Authorization;

        public PlantServer(List<PlantProject> projects, string user, string pwd)
        {
            m_Projects = projects;
            m_Authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + pwd));
        }

        public void Start(int port)
        {
            m_Listener = new HttpListener();
            m_Listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            m_Listener.Start();
            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            m_Listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = m_Listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string requestText;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    requestText = reader.ReadToEnd();
                }
                string contentType = "application/json";
                string body = null;
                if (context.Request.Headers["Authorization"] != m_Authorization)
                {
                    context.Response.StatusCode = 401;
                }
                else
                {
                    body = Answer(context.Request.Url.AbsolutePath, requestText, ref contentType);
                    if (body == null)
                        context.Response.StatusCode = 404;
                }
                if (body != null)
                {
                    byte[] buf = Encoding.UTF8.GetBytes(body);
                    context.Response.ContentType = contentType;
                    context.Response.ContentLength64 = buf.Length;
                    context.Response.OutputStream.Write(buf, 0, buf.Length);
                }
                context.Response.Close();
            }
        }

        private string Answer(string path, string requestText, ref string contentType)
        {
            if (path == "/WaWebService/Json/Login")
            {
                WALoginResult login = new WALoginResult();
                login.Result = new WALoginRet();
                login.Result.Total = m_Projects.Count;
                login.Projects = new List<WALoginProjInfo>();
                foreach (PlantProject project in m_Projects)
                {
                    WALoginProjInfo info = new WALoginProjInfo();
                    info.ID = project.ID;
                    info.Name = project.Name;
                    info.Description = project.Description;
                    login.Projects.Add(info);
                }
                return JsonConvert.SerializeObject(login);
            }
            int slash = path.LastIndexOf('/');
            string route = path.Substring(0, slash);
            string name = Uri.UnescapeDataString(path.Substring(slash + 1));
            PlantProject proj = m_Projects.Find(p => p.Name == name);
            if (proj == null)
                return null;
            bool isText = route.EndsWith("Text");
            switch (route)
            {
                case "/WaWebService/Json/TagList":
                    WAGetTagListResponseObj list = new WAGetTagListResponseObj();
                    list.Result = new WAGetValResult();
                    list.Result.Total = proj.Tags.Count;
                    list.Tags = new List<WATagListItem>();
                    foreach (PlantTag tag in proj.Tags)
                    {
                        WATagListItem item = new WATagListItem();
                        item.Name = tag.Name;
                        item.Description = tag.Description;
                        list.Tags.Add(item);
                    }
                    return JsonConvert.SerializeObject(list);
                case "/WaWebService/Json/GetTagValue":
                case "/WaWebService/Json/GetTagValueText":
                    List<string> names = new List<string>();
                    foreach (TagValueParam param in JsonConvert.DeserializeObject<TagValueParamObj>(requestText).Tags)
                        names.Add(param.Name);
                    return JsonConvert.SerializeObject(Read(proj, names, isText));
                case "/WaWebService/Json/SetTagValue":
                case "/WaWebService/Json/SetTagValueText":
                    WASetValResponseObj set = new WASetValResponseObj();
                    set.Ret = Write(proj, JsonConvert.DeserializeObject<TagValueParamObj>(requestText).Tags, isText) ? 0 : 1;
                    return JsonConvert.SerializeObject(set);
                case "/WaWebService/GetTagValue":
                case "/WaWebService/GetTagValueText":
                    contentType = "text/xml";
                    return ReadXml(proj, requestText, route.Substring(route.LastIndexOf('/') + 1), isText);
            }
            return null;
        }

        private string ReadXml(PlantProject proj, string requestText, string action, bool isText)
        {
            XmlDocument request = new XmlDocument();
            request.XmlResolver = null;
            request.LoadXml(requestText);
            List<string> names = new List<string>();
            foreach (XmlNode node in request.SelectNodes("/*/Tags/TagName/Name"))
                names.Add(node.InnerText);
            WAGetValResponseObj values = Read(proj, names, isText);

            XmlDocument response = new XmlDocument();
            XmlElement root = response.CreateElement(action);
            response.AppendChild(root);
            XmlNode result = root.AppendChild(response.CreateElement("Result"));
            result.AppendChild(response.CreateElement("Ret")).InnerText = values.Result.Ret.ToString();
            result.AppendChild(response.CreateElement("Total")).InnerText = values.Result.Total.ToString();
            XmlNode valuesNode = root.AppendChild(response.CreateElement("Values"));
            foreach (WAGetValValue value in values.Values)
            {
                XmlNode valueNode = valuesNode.AppendChild(response.CreateElement("Value"));
                valueNode.AppendChild(response.CreateElement("Name")).InnerText = value.Name;
                valueNode.AppendChild(response.CreateElement("Value")).InnerText = value.Value;
                valueNode.AppendChild(response.CreateElement("Quality")).InnerText = value.Quality.ToString();
            }
            return response.OuterXml;
        }

        private WAGetValResponseObj Read(PlantProject proj, List<string> names, bool isText)
        {
            WAGetValResponseObj ret = new WAGetValResponseObj();
            ret.Result = new WAGetValResult();
            ret.Result.Total = names.Count;
            ret.Values = new List<WAGetValValue>();
            foreach (string name in names)
            {
                PlantTag tag = proj.Tags.Find(t => t.Name == name && t.IsText == isText);
                if (tag == null)
                    ret.Values.Add(new WAGetValValue(name, "", 1));
                else
                    ret.Values.Add(new WAGetValValue(name, tag.Value, 0));
            }
            return ret;
        }

        private bool Write(PlantProject proj, IList<TagValueParam> values, bool isText)
        {
            List<PlantTag> tags = new List<PlantTag>();
            foreach (TagValueParam value in values)
            {
                PlantTag tag = proj.Tags.Find(t => t.Name == value.Name && t.IsText == isText);
                double number;
                if (tag == null || (!isText && !double.TryParse(Convert.ToString(value.Value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out number)))
                    return false;
                tags.Add(tag);
            }
            for (int i = 0; i < tags.Count; i++)
            {
                tags[i].Value = Convert.ToString(values[i].Value, CultureInfo.InvariantCulture);
            }
            return true;
        }
    }
}
