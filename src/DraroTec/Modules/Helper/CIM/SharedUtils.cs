using System;
using System.IO;
using System.Xml.Serialization;

namespace DraroTec.Modules.Helper.CIM
{
    public static class SharedUtils
    {
        /// <summary>
        /// Reads an object of type T from its XmlSerializer form.
        /// </summary>
        public static T Deserialize<T>(string xml)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StringReader reader = new StringReader(xml))
            {
                return (T)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Splits "DOMAIN\user" or "user@domain" into user name and domain. A name with no domain,
        /// empty or null included, gives an empty domain and true: the computer's own domain is to
        /// be used.
        /// </summary>
        public static Tuple<string, string, bool> SplitUserName(string account)
        {
            account = account ?? "";
            int separator = account.IndexOf('\\');
            if (separator >= 0)
            {
                return Tuple.Create(account.Substring(separator + 1), account.Substring(0, separator), false);
            }

            separator = account.IndexOf('@');
            if (separator >= 0)
            {
                return Tuple.Create(account.Substring(0, separator), account.Substring(separator + 1), false);
            }

            return Tuple.Create(account, "", true);
        }
    }
}
