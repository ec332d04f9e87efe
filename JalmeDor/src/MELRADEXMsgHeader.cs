/*
 * Reads and writes one value of type T per header name on an explicit or ambient WCF operation
 * context. GetCurrent reads from the incoming headers, while SetCurrent replaces any outgoing
 * header with the same name. Both use the shared namespace field.
 */
using System;
using System.ServiceModel;
using System.Xml.Serialization;

namespace JalmeDor
{
    /// <summary>
    /// Reads and writes typed WCF headers under the fixed namespace "MELRADEX".
    /// </summary>
    public class MELRADEXMsgHeader<T>
    {
        private static string HeaderNamespace = "MELRADEX";

        /// <summary>
        /// Returns default(T) when no context is available, or when no header with this name exists
        /// in the namespace.
        /// </summary>
        public static T GetCurrent(string HeaderName, OperationContext Context = null)
        {
            if (Context == null)
            {
                Context = OperationContext.Current;
            }


            if (Context == null)
            {
                return default(T);
            }
            return ValueFromHeaders(Context.IncomingMessageHeaders, HeaderName);
        }
        public static void SetCurrent(string HeaderName, T value, OperationContext Context = null)
        {
            if (Context == null)
            {
                Context = OperationContext.Current;
            }

            // Removing every existing header with this name first leaves exactly one, which keeps
            // a later FindHeader lookup unambiguous.
            Context.OutgoingMessageHeaders.RemoveAll(HeaderName, HeaderNamespace);

            MessageHeader<T> header = new MessageHeader<T>(value);
            Context.OutgoingMessageHeaders.Add(header.GetUntypedHeader(HeaderName, HeaderNamespace));
        }


        public static T ValueFromHeaders(System.ServiceModel.Channels.MessageHeaders Headers, string HeaderName)
        {
            // FindHeader returns -1 when the header is absent and throws when more than one header
            // matches.
            int Index = Headers.FindHeader(HeaderName, HeaderNamespace);

            if (Index >= 0)
            {
                return Headers.GetHeader<T>(Index);
            }
            return default(T);
        }
    }
}
