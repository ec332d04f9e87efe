using System.ServiceModel;
using System.ServiceModel.Channels;

namespace JalmeDor
{
    /// <summary>
    /// T must be serializable by the data contract serializer, because MessageHeader&lt;T&gt;
    /// writes the header with it.
    /// </summary>
    public class MELRADEXMsgHeader<T>
    {

        #region MELRADEXMsgHeader OutgoingHeader Definitions

        /// <summary>
        /// Headers are matched by both name and namespace, so readers and writers must use the same
        /// pair.
        /// </summary>
        private static string HeaderNamespace = "MELRADEX";

        // see https://stackoverflow.com/questions/11167918/unable-to-add-headers-each-time-a-new-wcf-proxy-is-created
        public static T GetCurrent( string HeaderName, OperationContext Context = null )
        {
            if( Context == null ) { Context = OperationContext.Current; }
            // When called outside a service operation there is no context, and the result is the
            // default of T.
            if( Context == null ) { return ( default( T ) ); }

            return ( ValueFromHeaders( Context.IncomingMessageHeaders, HeaderName ) );
        }

        public static void SetCurrent( string HeaderName, T value, OperationContext Context = null )
        {
            // With no context this falls back to the current one. If that is also null, the call
            // below throws.
            if( Context == null ) { Context = OperationContext.Current; }

            // Removing first keeps only one header with this name, so repeated calls replace the
            // value instead of adding duplicates.
            Context.OutgoingMessageHeaders.RemoveAll( HeaderName, HeaderNamespace );
            var header = new MessageHeader<T>( value );
            Context.OutgoingMessageHeaders.Add( header.GetUntypedHeader( HeaderName, HeaderNamespace ) );
        }

        public static T ValueFromHeaders( MessageHeaders Headers, string HeaderName )
        {
            // A negative index means the header is absent. This returns default(T) instead of
            // throwing.
            int i = Headers.FindHeader( HeaderName, HeaderNamespace );
            if( i >= 0 )
            {
                return ( Headers.GetHeader<T>( i ) );
            }
            else
            {
                return ( default(T) );
            }
        }

        #endregion

    }
}
