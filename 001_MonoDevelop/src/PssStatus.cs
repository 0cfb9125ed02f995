//
//	Result codes of the native device library.
//

internal enum PssStatus
{
	Ok = 0,
	NoConnection = -2147418111,
	InvalidPackage = -2147418110,
	InvalidAppID = -2147418109,
	InvalidFilepath = -2147418108,
	CannotAccessStorage = -2147418107,
	StorageFull = -2147418106,
}
