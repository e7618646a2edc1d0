namespace PatchUtil
{
    /// <summary>
    /// Names that PatchTarget.Target.EPatchTarget also has keep its numbers, since its boxed
    /// getTargetEnum value is cast to this type; eProduction is its eLive.
    /// </summary>
    public enum EPatchTarget
    {
        eDevStage = 0,
        eLiveStage = 2,
        eProduction = 3,
        eTestStage = 4,
        eInvalidTarget = 5,
        eStable = 6,
        ePublicTest = 7
    }

    public enum EPatchType
    {
        ePatcher,
        eFrontend,
        eUpdateInstaller
    }

    public enum EPatchOp
    {
        eNewFile,
        eDeleteFile,
        eDeleteDir,
        ePatchFile,
        eHashFile,
        eManifestFile,
        eInvalidPatchFile
    }

    public enum EStatusType
    {
        eStatusMain,
        eStatusOverall,
        eStatusCurPatch,
        eStatusCurOpShort,
        eStatusCurOpLong
    }

    public enum EStatus
    {
        eStatusNone,
        eStatusSuccess,
        eStatusFailure
    }

    public enum EProgressType
    {
        eProgressMain,
        eProgressSub
    }

    public enum ETelemetryEvent
    {
    }

    public enum TransitionStyle
    {
        Fade,
        Slide,
        FadingSlide
    }
}
