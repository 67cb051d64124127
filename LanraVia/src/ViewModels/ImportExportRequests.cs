using System.Collections.Generic;

namespace LanraVia.ViewModels;

/// <summary>
/// A file picked for import together with its preview rows.
/// </summary>
/// <param name="FileName">File the user picked for import.</param>
/// <param name="Rows">Preview rows for the file.</param>
public sealed record ImportSession(string FileName, List<List<string>> Rows);

/// <summary>
/// A report to be saved.
/// </summary>
/// <param name="Text">Report body to write.</param>
/// <param name="FileName">Default filename for the save path.</param>
public sealed record ExportRequest(string Text, string FileName);
