namespace GalvaRia.UI
{
    /// <summary>
    /// Step lifecycle state.
    /// </summary>
    public enum FxStepStatus
    {
        /// <summary>Not started yet.</summary>
        Wait,

        /// <summary>Currently running.</summary>
        Process,

        /// <summary>Completed.</summary>
        Finish,

        /// <summary>Failed / needs attention.</summary>
        Error,
    }

}
