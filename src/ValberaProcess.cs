/*
 * LiteDB document holding one process name in pName, keyed by an ObjectId; the parameterless
 * constructor leaves pName null.
 */
using LiteDB;

namespace DaldeRel
{
    public class ValberaProcess
    {
        public ObjectId Id { get; set; }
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
