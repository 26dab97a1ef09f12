namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// Represents the method that handles the <see cref="DataModels.DbModel.LoginRequest"/> event
    /// </summary>
    public delegate void LoginRequestEventHandler(object sender, LoginRequestEventArgs e);


}
