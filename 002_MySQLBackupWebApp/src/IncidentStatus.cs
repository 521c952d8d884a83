/*
 * Plain property bags holding an incident's ids and state text, and a numeric state with its
 * label.
 */
namespace MySQLBackupWebApp
{
    public class IncidentStatus
    {
        public string SysId { get; set; }
        public string Number { get; set; }
        public string State { get; set; }
    }
    public class IncidentStateDefinition
    {
        public int Value { get; set; }
        public string Label { get; set; }

    }
}
