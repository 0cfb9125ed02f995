//
// Result codes of the native device library.
//

internal enum PsmResult
{
    Ok = 0,
    VersionHost = -2147418099,
}
