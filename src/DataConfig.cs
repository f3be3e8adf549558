/*
 * Carries the connection settings handed to DataSQL: a connection-string name, a field name, a
 * query template whose {script} placeholder is compared against two columns, the machine name, and
 * optional credentials.
 */
using data.sql.v1.DB;
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;

namespace data.sql.v1.Core
{
    public class DataConfig
    {
        [DataContract()]
        public class Server
        {

            [DataMember()]
            public String name_connectionStrings = "SRVSQL";

            [DataMember()]
            public String _transactField = "CADENA_SCRIPT";

            [DataMember()]
            public String _transactRules = "select*from [dbo].[W_SCRIPTS] where C_SCRIPT='{script}' or NOM_SCRIPT='{script}'";

            [DataMember()]
            public String _machineName = Environment.MachineName;

            [DataMember()]
            public String _user = "";

            [DataMember()]
            public String _pwd = "";

            public Server(String name_connectionStrings = "")
            {
                // A null or empty argument keeps the default, so new Server() and new Server("")
                // both use "SRVSQL".
                if (name_connectionStrings != null) {
                    if (name_connectionStrings.Length > 0) this.name_connectionStrings = name_connectionStrings;
                }
                
                
            }
        }
            
    }
}
