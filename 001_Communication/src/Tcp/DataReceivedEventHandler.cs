namespace Communication.Tcp
{
    /// <summary>
    /// Handler of a message received on the notify socket; sender is the payload itself.
    /// </summary>
    public delegate void DataReceivedEventHandler(object sender, DataReceivedEventArgs e);
}
