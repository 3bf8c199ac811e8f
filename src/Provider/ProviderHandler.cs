/*
 * Finds PKI provider implementations by reflection and runs enrollments through them. The
 * constructor collects the DLLs in the PkiProviders folder under the application base directory,
 * plus this assembly. GetProvidersList instantiates every type implementing an interface named
 * IPkiProvider to read its description, and DoEnroll instantiates candidates again until one
 * reports the requested name. Nothing is cached, so every handler rescans the folder and every
 * lookup creates fresh provider instances.
 */
using IXVEVO.HPCM.Contract;
using IXVEVO.HPCM.Message;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace IXVEVO.HPCM.Provider
{
    public class ProviderHandler
    {
        /// <summary>
        /// Matched by simple name through Type.GetInterface, so any interface with this name counts
        /// regardless of its namespace.
        /// </summary>
        private string PkiProviderInterface = "IPkiProvider";
        private List<Assembly> ProviderAssemblies;
        public ProviderHandler()
        {
            this.ProviderAssemblies = GetExternalProviderAssemblies();
            // Added after the plugins, so in a name lookup a plugin provider is found before a
            // built-in one with the same name.
            this.ProviderAssemblies.Add(System.Reflection.Assembly.GetExecutingAssembly());
        }

        internal List<IPkiProviderInfo> GetProvidersList()
        {
            List<IPkiProviderInfo> pkiProviderInfoList = new List<IPkiProviderInfo>();
            foreach (Assembly providerAssembly in this.ProviderAssemblies)
            {
                try
                {
                    // If any type in the assembly fails to load, GetTypes throws and the outer
                    // catch skips the whole assembly.
                    Type[] allTypes = providerAssembly.GetTypes();
                    var providerTypes = allTypes.Where(a => a.GetInterface(this.PkiProviderInterface) != null).ToList();
                    if (providerTypes != null)
                    {
                        foreach (Type providerType in providerTypes)
                        {
                            try
                            {
                                PkiProviderInfo pkiProInfo = new PkiProviderInfo();
                                // A new provider instance is created only to read its description.
                                // The type needs a public parameterless constructor, otherwise the
                                // catch skips that type.
                                IPkiProviderInfo pkiProvider = Activator.CreateInstance(providerType) as IPkiProviderInfo;
                                // Provider types that do not also implement IPkiProviderInfo give
                                // null from the cast and are left out without a log entry.
                                if (pkiProvider != null)
                                {
                                    // Only these four description values go into a plain
                                    // PkiProviderInfo, so the returned list holds descriptions
                                    // rather than live providers.
                                    pkiProInfo.PKIAuthenticationType = pkiProvider.PKIAuthenticationType;
                                    pkiProInfo.PkiProviderName = pkiProvider.PkiProviderName;
                                    pkiProInfo.ExtendedParameters = pkiProvider.ExtendedParameters;
                                    pkiProInfo.CanGenerateCsr = pkiProvider.CanGenerateCsr;
                                    pkiProviderInfoList.Add(pkiProInfo);
                                    HPCMLog.Logger.Debug("GetProvidersList : Added Provider - " + pkiProvider.PkiProviderName);
                                }
                            }
                            catch (Exception ex)
                            {
                                HPCMLog.Logger.Error(string.Format("Error while retreiving Provider: {0}.", ex.Message));
                            }
                        }
                        // The count is cumulative over all assemblies scanned so far, not just
                        // this one.
                        HPCMLog.Logger.Debug("GetProvidersList : Added Providers Count - " + pkiProviderInfoList.Count);
                    }
                }
                catch (Exception ex)
                {
                    HPCMLog.Logger.Error(string.Format("Error while retreiving Provider Types: {0}.", ex.Message));
                }
            }

            // Sorted by name with the default string comparer; duplicate names are kept, and the
            // stable sort leaves them in assembly scan order.
            return pkiProviderInfoList.OrderBy(p => p.PkiProviderName).ToList();
        }

        internal CertificateEnrollResult DoEnroll(CertificateEnrollData certData)
        {
            HPCMLog.Logger.Debug("DoEnroll : Request - " + certData.ClientRequestId);
            IPkiProvider pkiProvider = this.GetProviderByProviderName(certData.PkiProviderName);
            // Each enrollment gets a freshly created provider, initialized with the shared HPCM
            // logger before Enroll. When no provider has the requested name the lookup returns
            // null and this call throws, which Execute in HPCMService reports as a Failure.
            pkiProvider.Initialize(HPCMLog.Logger);
            return pkiProvider.Enroll(certData);
        }

        private List<Assembly> GetExternalProviderAssemblies()
        {
            string pluginLocation = AppDomain.CurrentDomain.BaseDirectory;
            HPCMLog.Logger.Info(string.Format("HPCM Plugins Location : {0}\\PkiProviders", pluginLocation));
            // A missing folder makes GetFiles throw, and that exception leaves the constructor.
            DirectoryInfo directory = new DirectoryInfo(pluginLocation + "\\PkiProviders");
            FileInfo[] PluginFiles = directory.GetFiles("*.dll", SearchOption.TopDirectoryOnly);
            List<Assembly> providerAssemblies = new List<Assembly>();
            foreach (var file in PluginFiles)
            {
                // GetAssemblyName reads only the identity from the file, and Load then resolves
                // that identity through the runtime's normal assembly loading rather than by this
                // path. A file that is not a .NET assembly throws here and stops the scan.
                AssemblyName assemblyName = AssemblyName.GetAssemblyName(file.FullName);
                providerAssemblies.Add(AppDomain.CurrentDomain.Load(assemblyName));
                HPCMLog.Logger.Debug("GetExternalProviderAssemblies : Assembly Found - " + assemblyName.FullName);
            }
            return providerAssemblies;
        }

        private IPkiProvider GetProviderByProviderName(string providerName)
        {
            foreach (Assembly providerAssembly in this.ProviderAssemblies)
            {
                try
                {

                    Type[] allTypes = providerAssembly.GetTypes();
                    var providerTypes = allTypes.Where(a => a.GetInterface(this.PkiProviderInterface) != null).ToList();
                    if (providerTypes != null)
                    {
                        foreach (Type providerType in providerTypes)
                        {
                            try
                            {
                                if (providerType != null)
                                {
                                    IPkiProvider pkiProvider = Activator.CreateInstance(providerType) as IPkiProvider;
                                    // Names are compared with ==, which is ordinal and
                                    // case-sensitive; the first match in assembly order wins, and
                                    // later candidates are not created.
                                    if (pkiProvider != null && pkiProvider.PkiProviderName == providerName)
                                    {
                                        return pkiProvider;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                HPCMLog.Logger.Error(string.Format("Error while retreiving Provider: {0}.", ex.Message));
                            }
                        }
                    }
                    else
                    {
                        HPCMLog.Logger.Error(string.Format("No IPkiProvider implementation found in Assembly : {0}", providerAssembly.FullName));
                    }
                }
                catch (Exception ex)
                {
                    HPCMLog.Logger.Error(string.Format("Error while retreiving Provider: {0}. Exception : {1}",providerName, ex.Message));
                }
            }
            // Reached only when no type in any assembly reports the requested name.
            return null;
        }
    }
}
