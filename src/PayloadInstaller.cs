using System.Collections.Generic;
namespace ALBELIX.Setup;

public sealed record PayloadFile(string Path, string Sha256, long Bytes);
public sealed record PayloadManifest(string Version, List<PayloadFile> Files);
