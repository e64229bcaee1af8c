/*
 * Routes Android runtime permission requests from an activity to one pending callback.
 * RequestPermission stores the caller's code and callback, then asks the system using the fixed
 * _request code (25000 unless given). The activity must forward its results to
 * OnRequestPermissionsResult. When a result carries that fixed code, the stored callback runs with
 * the caller's own code. Only one request is held at a time, so a later call replaces the earlier
 * callback.
 */
using Android.App;
using Android.Content.PM;
using Android.Runtime;
using Android.Support.V4.App;

namespace iChat
{
    public class PermissionRequestOwner : IPermissionRequestOwner
    {
        private Activity _activity;
        private int _request;

        private int code = 0;
        private OnRequestPermissionsResult onRequestPermissionsResult;

        public PermissionRequestOwner(Activity activity, int request = 25000)
        {
            _activity = activity;
            _request = request;
        }

        public void RequestPermission(int requestCode, OnRequestPermissionsResult callback, params string[] permissions)
        {
            code = requestCode;
            onRequestPermissionsResult = callback;
            ActivityCompat.RequestPermissions(_activity, permissions, _request);
        }

        public void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            if (requestCode == _request)
            {
                onRequestPermissionsResult(code, permissions, grantResults);
            }
        }
    }
}
