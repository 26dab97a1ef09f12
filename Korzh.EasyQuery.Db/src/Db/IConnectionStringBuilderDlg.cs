namespace Korzh.EasyQuery.Db
{

    /// <summary>
    /// An interface for constructing and passing connection string from some dialog UI for example.
    /// </summary>
    public interface IConnectionStringBuilderDlg
    {
        /// <summary>
        /// Runs the connection string dialog.
        /// </summary>
        /// <param name="dbGate">The database gate.</param>
        /// <param name="changeSourceControls">if set to <c>true</c> then allow changing connection string in source controls in the dialog.</param>
        /// <returns>Returns <c>true</c> if dialog result is OK and <c>false</c> otherwise.</returns>
        bool RunDialog(DbGate dbGate, bool changeSourceControls);

        /// <summary>
        /// Gets the connection string.
        /// </summary>
        /// <value>
        /// The connection string.
        /// </value>
        string ConnectionString { get; }

        /// <summary>
        /// Gets the name of the database gate.
        /// </summary>
        /// <value>
        /// The name of the database gate.
        /// </value>
        string DBGateName { get; }
    }
}
