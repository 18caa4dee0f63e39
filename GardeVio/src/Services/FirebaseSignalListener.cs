namespace GardeVio.Services
{
    /// <summary>
    /// The main window's listener for real-time signals from the push backend. The window only
    /// holds a reference to it; no signal handling is joined to it.
    /// </summary>
    public class FirebaseSignalListener
    {
    }
}
