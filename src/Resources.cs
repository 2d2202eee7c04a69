/*
 * Gives typed access to the assembly's embedded string resources. The ResourceManager for
 * miniCPF.Resources is created on first use and then kept, and GetString looks up a string by its
 * StringResources id.
 */
using System;
using Microsoft.SPOT;
using System.Resources;

namespace miniCPF
{
    internal class Resources
    {
        private static System.Resources.ResourceManager manager;

   
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(manager, null))
                {
                    manager = new System.Resources.ResourceManager("miniCPF.Resources", typeof(Resources).Assembly);
                }

                return manager;
            }
        }

        internal static string GetString(StringResources id)
        {
            return (string)ResourceUtility.GetObject(ResourceManager, id);
        }

        [Serializable]
        internal enum StringResources : short
        {
            String1 = 1228,
        }
    }
}
