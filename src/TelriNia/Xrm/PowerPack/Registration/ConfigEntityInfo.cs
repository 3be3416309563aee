/*
 * Names an entity and its fields so that a record can be found by a name value and its value field
 * read.
 */
namespace TelriNia.Xrm.PowerPack.Registration
{
    public class ConfigEntityInfo
    {
        public string EntityName { get; set; }
        public string ValueField { get; set; }
        public string NameField { get; set; }
        public string NameFieldValue { get; set; }
    }
}
