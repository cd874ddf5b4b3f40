/*
 * Each test instance starts a PlantServer on a free loopback port, holding two in-memory projects
 * and one user and password. A real WAWebService client then drives that server over HTTP, and
 * Dispose stops it again. xUnit builds a new instance for every test, so each test starts from the
 * tag values set in the constructor. Login connects to Mill, so tests that need Yard switch to it
 * with SetProject. Results are compared as strings built by Values.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using WaWebServiceStub;
using Xunit;

namespace WAWebServiceInterface.Tests
{
    public class WAWebServiceTests : IDisposable
    {
        private PlantServer m_Server;
        private string m_Address;

        public WAWebServiceTests()
        {
            List<PlantProject> projects = new List<PlantProject>();
            // The stub matches tags on both name and IsText. This means Speed and Load can be
            // reached only through the numeric calls, and Grade and Shift only through the text
            // calls.
            projects.Add(Project(3, "Mill", "Rolling mill", Tag("Speed", "Roll speed", "12.5", false), Tag("Load", "Motor load", "40", false), Tag("Grade", "Steel grade", "S235", true)));
            projects.Add(Project(7, "Yard", "Coil yard", Tag("Crane", "Crane position", "4", false), Tag("Shift", "Shift leader", "Ada", true)));
            // Binding port 0 lets the OS choose a free port. The port number is read and the probe
            // released, so the server can bind the same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            m_Server = new PlantServer(projects, "operator", "pass1");
            m_Server.Start(port);
            // The address is host and port with no scheme, and it is passed to Init as the server.
            m_Address = "127.0.0.1:" + port;
        }

        public void Dispose()
        {
            // Closing the listener makes the stub's GetContext throw, which ends its background
            // serving loop.
            m_Server.Stop();
        }

        private static PlantProject Project(int id, string name, string description, params PlantTag[] tags)
        {
            PlantProject project = new PlantProject();
            project.ID = id;
            project.Name = name;
            project.Description = description;
            project.Tags = new List<PlantTag>(tags);
            return project;
        }

        private static PlantTag Tag(string name, string description, string value, bool isText)
        {
            PlantTag tag = new PlantTag();
            tag.Name = name;
            tag.Description = description;
            tag.Value = value;
            tag.IsText = isText;
            return tag;
        }

        private WAWebService Login()
        {
            WAWebService service = new WAWebService();
            Assert.True(service.Init(m_Address, "Mill", "operator", "pass1"), service.GetErrMsg());
            return service;
        }

        /// <summary>
        /// The output looks like "Speed=12.5:0 Load=40:0". In the stub, quality 0 means the tag was
        /// found and 1 means it was not.
        /// </summary>
        private static string Values(WAGetValResponseObj ret)
        {
            List<string> values = new List<string>();
            foreach (WAGetValValue value in ret.Values)
                values.Add(value.Name + "=" + value.Value + ":" + value.Quality);
            return string.Join(" ", values);
        }

        [Fact]
        public void InitListsProjectsAndRefusesWrongPassword()
        {
            List<WALoginProjInfo> projects = Login().GetProjectList();
            // The login answer lists every project, whichever project name was given to Init.
            Assert.Equal(new[] { "3 Mill Rolling mill", "7 Yard Coil yard" }, projects.ConvertAll(p => p.ID + " " + p.Name + " " + p.Description));

            WAWebService service = new WAWebService();
            Assert.False(service.Init(m_Address, "Mill", "operator", "wrong"));
            // The stub answers 401 when the Authorization header does not match the Basic
            // credentials built from the user and password it was given.
            Assert.Contains("401", service.GetErrMsg());
        }

        [Fact]
        public void TagListFollowsSetProject()
        {
            WAWebService service = Login();
            service.SetProject("Yard");
            WAGetTagListResponseObj ret = service.WAGetTagList();
            Assert.Equal(new[] { "Crane Crane position", "Shift Shift leader" }, ret.Tags.ConvertAll(t => t.Name + " " + t.Description));

            // The stub finds no project by this name and answers 404, so the tag list comes back
            // null.
            service.SetProject("Nowhere");
            Assert.Null(service.WAGetTagList());
            Assert.Contains("404", service.GetErrMsg());
        }

        [Fact]
        public void GetValueTextReadsNumericAndTextTags()
        {
            WAWebService service = new WAWebService();
            // Calling before Init gives null and the error text "not init", without any request
            // being shown to reach the server.
            Assert.Null(service.GetValueText(new[] { "Speed" }));
            Assert.Equal("not init", service.GetErrMsg());

            service = Login();
            Assert.Equal("Speed=12.5:0 Load=40:0", Values(service.GetValueText(new[] { "Speed", "Load" })));
            // Grade is a text tag, so the text flag is needed. Without it the stub would report
            // Grade with an empty value and quality 1.
            Assert.Equal("Grade=S235:0", Values(service.GetValueText(new[] { "Grade" }, true)));
        }

        [Fact]
        public void GetValuesByXmlReadsNumericAndTextTags()
        {
            WAWebService service = Login();
            WAGetValResponseObj ret = service.GetValuesByXml(new[] { "Speed", "Load" });
            // Total is the number of names asked for, here 2.
            Assert.Equal(2, ret.Result.Total);
            Assert.Equal("Speed=12.5:0 Load=40:0", Values(ret));
            Assert.Equal("Grade=S235:0", Values(service.GetValuesByXml(new[] { "Grade" }, true)));
        }

        [Fact]
        public void SetValueNumericWritesAndReportsFailures()
        {
            WAWebService service = Login();
            // Writes change the server's in-memory tags, so the read that follows sees the new
            // value.
            Assert.True(service.SetValueNumeric("Speed", "14"));
            Assert.Equal("Speed=14:0", Values(service.GetValueText(new[] { "Speed" })));
            Assert.True(service.SetValuesNumeric(new[] { "Speed", "Load" }, new[] { "15.5", "55" }));
            Assert.Equal("Speed=15.5:0 Load=55:0", Values(service.GetValueText(new[] { "Speed", "Load" })));

            // The stub finds no "Missing" tag, so its Write fails and the answer's Ret is 1.
            Assert.False(service.SetValueNumeric("Missing", "1"));
            Assert.Equal("set value failed", service.GetErrMsg());
            // Two names with only one value is refused with "parameter error".
            Assert.False(service.SetValuesNumeric(new[] { "Speed", "Load" }, new[] { "1" }));
            Assert.Equal("parameter error", service.GetErrMsg());
        }

        [Fact]
        public void SetValueTextWritesTextTags()
        {
            WAWebService service = Login();
            Assert.True(service.SetValueText("Grade", "S355"));
            Assert.Equal("Grade=S355:0", Values(service.GetValueText(new[] { "Grade" }, true)));
            service.SetProject("Yard");
            Assert.True(service.SetValuesText(new[] { "Shift" }, new[] { "Grace" }));
            // The value written on Yard is read back through the XML route, which shows that the
            // JSON and XML routes share the same tags.
            Assert.Equal("Shift=Grace:0", Values(service.GetValuesByXml(new[] { "Shift" }, true)));
        }
    }
}
