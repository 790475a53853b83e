/*
 * Holds a snapshot of an engine patch job and derives display state from its Status string and
 * SecondsSinceLastProgress. It computes stuck and stalled flags, decides whether a patch map
 * upload is still awaited, and builds the Thai pill and shell lines and the ETA text.
 * SecondsSinceLastProgress is the only settable member, so a caller can age a snapshot without
 * rebuilding it. ToSummary maps the snapshot back to the API summary record.
 */
using System;
using ThaiGameTranslator.Api.Models;

namespace ThaiGameTranslator.Mac.Services.Integrations
{
    /// <summary>
    /// Bridging view-model for engine patch jobs used by the shell pill
    /// and the in-panel progress surface.
    /// </summary>
    public sealed class MacPatchJobProgress
    {
        /// <summary>
        /// Idle seconds before an upload-phase job counts as stuck. FormatEtaThai also uses this 60
        /// as seconds per minute.
        /// </summary>
        public const int StuckThresholdSeconds = 60;
        public const int StalledThresholdSeconds = 180;

        public string JobId { get; init; } = string.Empty;
        public string GameTitle { get; init; } = string.Empty;
        public string Engine { get; init; } = string.Empty;
        public string StyleId { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty;
        public int OverallProgressPercent { get; init; }
        public int UploadProgressPercent { get; init; }
        public int TranslatedSegments { get; init; }
        public int TotalSegments { get; init; }
        public int TranslatedBatches { get; init; }
        public int TotalBatches { get; init; }
        public int EtaSeconds { get; init; }
        public string Message { get; init; } = string.Empty;
        public string? PatchManifestId { get; init; }
        public bool RequiresInstallConfirmation { get; init; }
        public string? ErrorMessage { get; init; }
        public string? NextAction { get; init; }
        public GamePatchJobDataReadiness? DataReadiness { get; init; }
        public int? RefundedCredits { get; init; }
        public int SecondsSinceLastProgress { get; set; }

        /// <summary>
        /// Only pre-translation statuses count. For example, "pending" at 75 seconds is stuck,
        /// while "translating" at 75 seconds is neither stuck nor stalled.
        /// </summary>
        public bool IsStuck =>
            Status is "uploading" or "waiting_for_upload" or "pending"
            && SecondsSinceLastProgress >= StuckThresholdSeconds;

        public bool IsStalledInProgress =>
            Status is "translating" or "generating_patch"
            && SecondsSinceLastProgress >= StalledThresholdSeconds;

        /// <summary>
        /// Requires a pre-translation status, some data (segments or uploaded batches), and no
        /// reported patch map. Then either the server asks for "upload_patch_map", or the readiness
        /// shows an empty scenario plan. A null DataReadiness fails the lifted comparison on
        /// UploadedBatches and passes the HasPatchMap check. Example: "queued" with 500 segments,
        /// no readiness and NextAction "upload_patch_map" is true; the same job with a null
        /// NextAction is false.
        /// </summary>
        public bool NeedsPatchMapUpload =>
            Status is "uploading" or "waiting_for_upload" or "pending" or "queued"
            && (TotalSegments > 0 || DataReadiness?.UploadedBatches > 0)
            && DataReadiness?.HasPatchMap != true
            && (string.Equals(NextAction, "upload_patch_map", StringComparison.Ordinal)
                || (DataReadiness is not null
                    && DataReadiness.HasPatchMap != true
                    && DataReadiness.HasScenarioPlan != true
                    && (DataReadiness.ScenarioPlanSegmentCount ?? 0) == 0
                    && (DataReadiness.ScenarioPlanFileCount ?? 0) == 0));

        public string EtaText => FormatEtaThai(EtaSeconds);

        /// <summary>Heading for the header job pill — what's being processed, not end-user state.</summary>
        public string HeaderPillLine1 => Status switch
        {
            "ready_to_install" => "แพตช์พร้อมติดตั้ง",
            "failed" => "แปลไฟล์เกมล้มเหลว",
            _ => "แปลไฟล์เกม",
        };

        /// <summary>
        /// "failed" and unrecognized statuses are inactive.
        /// </summary>
        public bool IsActive => Status is "queued" or "pending" or "waiting_for_upload"
            or "uploading" or "translating" or "generating_patch" or "ready_to_install" or "installing";

        /// <summary>Status line inside the header job pill.</summary>
        public string HeaderPillLine2
        {
            get
            {
                // Order sets priority. An awaited patch map outranks stuck, and stuck outranks
                // both the starting text and the per-status text.
                if (NeedsPatchMapUpload) return "รอส่งแผนที่แพตช์";
                if (IsStuck || IsStalledInProgress) return "งานค้างอยู่ — คลิกเพื่อจัดการ";
                // A translating job that has a total but no progress yet shows starting text
                // instead of a 0% line with an ETA.
                if (Status == "translating" && OverallProgressPercent <= 0 && TranslatedSegments <= 0 && TotalSegments > 0)
                    return "กำลังเริ่มแปล...";
                return Status switch
                {
                    "queued" or "pending" => "รอคิว...",
                    "waiting_for_upload" => "รอส่งข้อมูล...",
                    "uploading" => $"ส่งข้อมูล {OverallProgressPercent}%",
                    "translating" => $"{OverallProgressPercent}% • {EtaText}",
                    "generating_patch" => "กำลังสร้างแพตช์...",
                    "ready_to_install" => "คลิกเพื่อติดตั้ง",
                    "installing" => "กำลังติดตั้ง...",
                    "failed" => "คลิกดูรายละเอียด",
                    _ => $"{OverallProgressPercent}%",
                };
            }
        }

        public string HeaderPillText => $"{HeaderPillLine1} • {HeaderPillLine2}";

        /// <summary>Second line shown under the main shell nav — prefixed with the heading unless it is the default one.</summary>
        public string ShellLine2 => HeaderPillLine1 != "แปลไฟล์เกม" ? $"{HeaderPillLine1} • {HeaderPillLine2}" : HeaderPillLine2;

        /// <summary>
        /// TjpAvailable is derived from PatchManifestId being present.
        /// </summary>
        public GamePatchActiveJobSummary ToSummary() => new(
            JobId: JobId,
            GameTitle: GameTitle,
            Engine: Engine,
            StyleId: StyleId,
            Status: Status,
            OverallProgressPercent: OverallProgressPercent,
            TranslatedBatches: TranslatedBatches,
            TotalBatches: TotalBatches,
            TranslatedSegments: TranslatedSegments,
            TotalSegments: TotalSegments,
            EtaSeconds: EtaSeconds,
            Message: Message,
            PatchManifestId: PatchManifestId,
            TjpAvailable: PatchManifestId is not null,
            RequiresInstallConfirmation: RequiresInstallConfirmation,
            ErrorMessage: ErrorMessage,
            RefundedCredits: RefundedCredits,
            DataReadiness: DataReadiness,
            NextAction: NextAction);

        public static string FormatEtaThai(int etaSeconds)
        {
            if (etaSeconds <= 0) return "ใกล้เสร็จแล้ว";
            if (etaSeconds < StuckThresholdSeconds) return "เหลือน้อยกว่า 1 นาที";
            // Under an hour, rounds to the nearest minute using Math.Round's default half-to-even
            // rule. So 150 s becomes 2.5, which rounds to 2, and 90 s becomes 1.5, which also
            // rounds to 2.
            if (etaSeconds < 3600) return $"เหลือประมาณ {(int)Math.Round(etaSeconds / 60d)} นาที";
            var hours = etaSeconds / 3600;
            // Evaluates as (etaSeconds % 3600) / 60 and truncates. For example, 5430 s gives 1
            // hour 30 minutes, and 7200 s gives 0 minutes, so only the hours are shown.
            var minutes = etaSeconds % 3600 / StuckThresholdSeconds;
            return minutes > 0 ? $"เหลือประมาณ {hours} ชม. {minutes} นาที" : $"เหลือประมาณ {hours} ชม.";
        }
    }
}
