using System;
using System.Data.SqlClient;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Security;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace MposExport
{
    public sealed class ExportProgress
    {
        public long Done;
        public long Total;
        public string Message;
    }

    /// <summary>
    /// The message stays the same for every Version value, including null.
    /// </summary>
    public sealed class SirPosVersionException : InvalidOperationException
    {
        public int? Version { get; }
        public SirPosVersionException(int? version)
            : base("Update sirPos to latest version") { Version = version; }
    }

    public sealed class ExportOptions
    {
        public string ConnectionString;
        public string OutputPath;
        /// <summary>
        /// Sales are included unless this is turned off.
        /// </summary>
        public bool IncludeSales = true;
        public DateTime? SalesFrom;
        public int? TableResolutionWidth;
        public int? TableResolutionHeight;
    }
}
