namespace TalteNo.Core.CSharp
{
    /// <summary>
    /// Reports the progress of a running function.
    /// </summary>
    public delegate void ReportProgressDelegate<in T>(T progress);
}
