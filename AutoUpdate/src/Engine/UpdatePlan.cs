/*
 * Result of UpdateEngine.MakePlan: files to fetch and install, files to remove, and whether the
 * installed version outranks the manifest.
 */
namespace AutoUpdate.Engine
{
    using System.Collections.Generic;

    public class UpdatePlan
    {
        public bool InstalledIsNewer;
        public ReleaseVersion Installed;
        public List<ManifestFile> ToInstall = new List<ManifestFile>();
        public List<ManifestFile> ToDelete = new List<ManifestFile>();

        public bool Any
        {
            get { return ToInstall.Count > 0 || ToDelete.Count > 0; }
        }
    }
}
