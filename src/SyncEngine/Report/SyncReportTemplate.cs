// Reads the HTML template of the sync report (SyncReport.html, embedded as SyncEngine.SyncReport.html) that SyncSession.GenerateReport fills.
namespace SyncEngine
{
	using System.IO;

	internal static class SyncReportTemplate
	{
		internal static string Load()
		{
			using (Stream stream = typeof(SyncReportTemplate).Assembly.GetManifestResourceStream("SyncEngine.SyncReport.html"))
			using (StreamReader reader = new StreamReader(stream))
				return reader.ReadToEnd();
		}
	}
}
