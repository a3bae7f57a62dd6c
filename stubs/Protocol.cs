// Stand-in for the P2 client API's protocol types (PortablePersonality.Protocol): the data that
// pp_Api hands to its callbacks and the codes it returns.
using System;
using System.Xml;

namespace PortablePersonality.Protocol
{
    public enum PpErrorCodes
    {
        PP_ERROR_NONE = 0,
        PP_ERROR_NOT_CONNECTED,
        PP_ERROR_CONNECTION_FAILED
    }

    [Flags]
    public enum PpEvent
    {
        PP_Event_Mask_AllEvents = 0x7
    }

    /// <summary>
    /// A user profile as received: the account and its profile document.
    /// </summary>
    public class MemoryProfile
    {
        public string AccountName;
        public XmlDocument Xml;
    }

    public class ProfileInfo
    {
        public string AccountName;
        public DateTime LastUpdateUtc;
    }

    /// <summary>
    /// A client of the P2 Service. Two infos with the same GUID are the same client.
    /// </summary>
    public class ClientInfo
    {
        public string FriendlyName;
        public Guid GUID;

        public override bool Equals(object obj)
        {
            ClientInfo other = obj as ClientInfo;
            return other != null && other.GUID == GUID;
        }

        public override int GetHashCode()
        {
            return GUID.GetHashCode();
        }
    }
}
