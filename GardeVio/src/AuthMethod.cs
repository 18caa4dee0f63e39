namespace GardeVio
{
    /// <summary>How alert emails are sent: Google sign-in with the Gmail API, or the user's own SMTP server.</summary>
    public enum AuthMethod
    {
        GoogleOAuth,
        Smtp
    }
}
