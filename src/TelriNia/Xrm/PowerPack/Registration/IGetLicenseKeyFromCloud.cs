/*
 * Lets a caller fetch a new license key from an outside source and then store it.
 */
using System;

namespace TelriNia.Xrm.PowerPack.Registration
{
	public interface IGetLicenseKeyFromCloud
	{
		String CloudCallGetLicenseKey();
		void SaveLicenseKey(String strKey);
	}
}
