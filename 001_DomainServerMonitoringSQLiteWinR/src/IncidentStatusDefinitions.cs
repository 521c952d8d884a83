/*
 * Two data holders with no logic: one holds a record's SysId, Number and State text, the other an
 * integer Value paired with its Label.
 */
namespace DomainServerMonitoringSQLiteWinRM_W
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
