/*
 * Declares a permission-result callback shape and a contract that takes a request code, that
 * callback and the permissions to request.
 */
using Android.Runtime;
using Android.Content.PM;

namespace iChat
{
	public delegate void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnumAttribute] Permission[] grantResults);

	public interface IPermissionRequestOwner
	{
		void RequestPermission(int requestCode, OnRequestPermissionsResult callback, params string[] permissions);
	}
}
