/*
 * Data contract carrying an organisation id, the organisation's name and a license string, so that
 * all three are serialized together.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.BraraVik.Extensions.FrontEnd
{
    [DataContract]
    public class AgentHandshakeItem
    {
        [DataMember]
        public Guid OrgId { get; set; }

        [DataMember]
        public string OrgName { get; set; }

        [DataMember]
        public string License { get; set; }
    }
}
