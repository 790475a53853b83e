namespace ThaiGameTranslator.App.Models
{
    /// <summary>หยุด DOM job ก่อนแปล — ใส่ reason แยกจาก credit บนแถบ queue (แก้ draft / login / billing จริง)</summary>
    public enum DomBlockFailureReason
    {
        /// <summary>
        /// None is the zero value, so a default-initialised reason means no block is recorded.
        /// </summary>
        None = 0,
        EmptyDraft,
        InsufficientCredits,
        ProviderUnavailable,
        BackendTemporaryError,
        FreeFeatureBlocked,
        FreeLimitExhausted,
        UserIgnored
    }
}
