/*
 * Opens a database in its constructor and holds the handle until Dispose closes it. Clusters reads
 * the database's cluster handles and wraps each one, and those wrappers read properties from the
 * database on demand.
 */
using System;

namespace NiXnetDotNet
{
    /// <summary>
    /// Class that represents a NI-XNET Data Base.
    /// </summary>
    public class NiXnetDataBase : IDisposable
    {
        /// <summary>
        /// Filled by nxdbOpenDatabase through the out parameter; if opening fails, CheckStatus
        /// throws and no object is returned.
        /// </summary>
        UInt32 m_handle;

        /// <summary>
        /// Opens the database (nxdbOpenDatabase): ":memory:" or a file path.
        /// </summary>
        public NiXnetDataBase(String _database)
        {
            NiXnet.CheckStatus(NativeMethods.nxdbOpenDatabase(_database, out m_handle));
        }

        #region Properties

        /// <value>Returns an array of NiXnetCluster objects. | Read-only</value>
        public NiXnetCluster[] Clusters
        {
            get
            {
                UInt32[] handles = NiXnet.GetDbArrayValue<UInt32>(m_handle, 0x06000002u);
                NiXnetCluster[] clusters = new NiXnetCluster[handles.Length];
                for (int h = 0; h < handles.Length; ++h)
                {
                    clusters[h] = new NiXnetCluster(handles[h]);
                }
                return clusters;
            }
        }

        #endregion

        #region IDisposable Members

        private void CloseDatabase()
        {
            NiXnet.CheckStatus(NativeMethods.nxdbCloseDatabase(m_handle, 0));
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the explicit Dispose path closes the database; the class defines no finalizer.
            if (disposing)
            {
                CloseDatabase();
            }
        }

        public void Dispose()
        {
            // An error from closing surfaces here as an exception from CheckStatus.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
