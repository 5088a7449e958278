using Newtonsoft.Json;
using LiteDB;
using System.Dynamic;
using System.Security.Cryptography.X509Certificates;

namespace DaldeRel
{
    public class ValberaProcess
    {
        public LiteDB.ObjectId Id { get; set; }
        public string pName { get; set; }


        public ValberaProcess()
        {

        }
        public ValberaProcess(string pname)
        {
            pName = pname;
        }

    }
}
