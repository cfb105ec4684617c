using System.Runtime.InteropServices;

namespace DBResultsBinary
{
    /// <summary>
    /// One result variable's labels, as listed by GetResultsVariableLabels.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class ResultVar : IResultVar
    {
        public int id { get; set; }
        public string reportType { get; set; }
        public string area { get; set; }
        public string Schedule { get; set; }
        public string unit { get; set; }
    }
}
