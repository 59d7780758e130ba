/*
 * Static licensing entry points: Setup always reports success, and PreCheck builds and validates a
 * LicenseObj from encoded license data.
 */
namespace syroTra
{
	class LicenseManager
	{
        public static bool Setup()
        {
            return true;
        }

        public static LicenseObj PreCheck(string licenseData)
        {
            LicenseObj licObj = new LicenseObj();
            licObj.Setup(licenseData);
            return licObj;
        }
    }
}
