namespace PelveTor
{
    /// <summary>
    /// State shared by FileUploader's serial timer and receive handler: the tick count of the
    /// armed timeout and whether a reply must echo the command.
    /// </summary>
    class SerialStatus
    {
        public bool includeCmdInResponse;
        public bool timeoutEnable;
        public bool timeoutEvent;
        public int timeoutSetpoint;
        public int timeoutTimer;
    }
}
