namespace dorroTix
{
    /// <summary>
    /// Mutable public static fields, so any assignment affects every reader.
    /// </summary>
    public class config
    {

        public static int UPNPExpiration_minutes = 10080; //default=7 days //minutes
        public static int NATPMPExpiration_minutes = 10080; //default=7 days //minutes
    }
}
