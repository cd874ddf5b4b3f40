/*
 * Defines the shape the login JSON response is deserialized into: a list of projects with ID, name
 * and description, a Ret and Total result, and an auth value.
 */
using System.Collections.Generic;

namespace WAWebServiceInterface
{
    public class WALoginProjInfo
    {
        public int    ID {get;set;}
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public class WALoginRet
    {
        public int Ret { get; set; }
        public int Total { get; set; }
    }

    public class WALoginResult
    {
        public List<WALoginProjInfo> Projects { get; set; } 
        public WALoginRet Result { get; set; }
        public int auth { get; set; }
    }
}
