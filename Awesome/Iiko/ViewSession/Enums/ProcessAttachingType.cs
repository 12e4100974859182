namespace Awesome.Iiko.ViewSession.Enums
{
    /// <summary>
    /// Где показываются окна сессии.
    /// </summary>
    public enum ProcessAttachingType
    {
        /// <summary>
        /// В процессе кассы, в отдельном STA-потоке с диспетчером WPF.
        /// </summary>
        OnThisProcess
    }
}
