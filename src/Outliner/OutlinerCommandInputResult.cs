/*
 * Carries the outcome of one command-input attempt: a status, a reason text, the getter serial and
 * the before and after counts.
 */
namespace ObjectManager.Outliner
{
    internal sealed class OutlinerCommandInputResult
    {
        public OutlinerCommandInputStatus Status { get; set; }
        public string Reason { get; set; }
        public uint GetterSerialNumber { get; set; }
        public int BeforeCount { get; set; }
        public int AfterCount { get; set; }
    }
}
