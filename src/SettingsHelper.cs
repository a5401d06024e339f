/*
 * Reads and writes string values in the private AppSettings1 shared-preferences file, and disposes
 * the preferences handle once on Dispose.
 */
using System;
using Android.Content;

namespace BelvoVik.Tac.TacMobile
{
	class SettingsHelper : IDisposable
    {
		readonly ISharedPreferences _preferences;
		const string SettingsFileName = "AppSettings1";

		public SettingsHelper(Context context)
        {
			_preferences = context.GetSharedPreferences(SettingsFileName, FileCreationMode.Private);
		}

		public string GetSettingValue (string key)
		{
			try
			{
				// Missing keys and read errors both return null; errors are also traced.
				return _preferences.GetString(key, null);
			}
			catch (System.Exception exception)
			{
				Tracer.DumpException("Error processing key: \"" + key + "\".", exception);
			}

			return null;
		}

		public void SetSettingValue (string key, string value)
		{
			using (ISharedPreferencesEditor editor = _preferences.Edit())
			{
				// Removing first makes a null value delete the key; Commit writes synchronously.
				editor.Remove(key);
				if (value != null)
					editor.PutString(key, value);

				editor.Commit();
			}
		}

		bool _disposed;

        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
			    _preferences.Dispose();
            }
        }
    }
}
