/*
 * Creates a CTI provider by reflection. The phone system name picks an assembly name and a type
 * name from application settings, then that assembly is loaded and the type is instantiated.
 */
namespace BraraVikCti
{
    using BraraVikCti.Properties;
    using System;
    using System.Reflection;

    public class CtiProviderCreator
    {
        public static ICtiProvider Create(string phoneSystem)
        {
            string ctiProviderAssemblyFullName = String.Empty;
            string ctiProviderTypeName = String.Empty;

            // Only an exact, case-sensitive match takes this branch; any other value, null
            // included, uses the Tapi settings.
            if (phoneSystem == "Skype/Lync")
            {
                ctiProviderAssemblyFullName = Settings.Default.LyncProviderAssemblyFullName;
                ctiProviderTypeName = Settings.Default.LyncProviderTypeName;
            }
            else
            {
                ctiProviderAssemblyFullName = Settings.Default.TapiProviderAssemblyFullName;
                ctiProviderTypeName = Settings.Default.TapiProviderTypeName;
            }

            Assembly providerAssembly = Assembly.Load(ctiProviderAssemblyFullName);
            ICtiProvider ctiProvider = providerAssembly.CreateInstance(ctiProviderTypeName) as ICtiProvider;

            // Null here means the type was not found or does not implement ICtiProvider.
            if (ctiProvider == null)
            {
                throw new ArgumentNullException(String.Format("AssemblyFullName: ({0}); TypeName: ({1})", ctiProviderAssemblyFullName, ctiProviderTypeName));
            }

            return ctiProvider;
        }
    }
}
