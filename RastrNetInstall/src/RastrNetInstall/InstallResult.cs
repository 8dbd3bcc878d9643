using System.Collections.Generic;

namespace RastrNetInstall
{
    /// <summary>Журнал и ошибки одной установки / удаления.</summary>
    public class InstallResult
    {
        public List<string> Log { get; } = new List<string>();
        public List<string> Errors { get; } = new List<string>();
        public bool Ok { get { return Errors.Count == 0; } }
    }
}
