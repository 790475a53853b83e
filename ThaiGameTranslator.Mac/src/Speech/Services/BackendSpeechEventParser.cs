/*
 * Turns one JSON text frame from the speech backend into an immutable ParsedEvent, and maps
 * backend error codes to Thai messages for the user. Parse checks the frame and deserializes it
 * into the private BackendEventDto using the shared Options. It then switches on the lowercased
 * "type" value to one factory per kind. Each factory fills only the fields its kind uses and sets
 * the rest to null, false or an empty token list. Empty frames, malformed JSON and frames with no
 * type become an Unknown event whose ParseError holds the reason. Token kinds copy each token DTO
 * into a BackendToken and take SourceLanguage from the first token that names a language.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Speech.Services
{
    /// Parses JSON frames emitted by the speech translation backend.
    public static class BackendSpeechEventParser
    {
        /// <summary>
        /// Built once and reused by every Parse call. Case-insensitive matching lets keys such as
        /// "Session_Id" bind to the snake_case names set by the [JsonPropertyName] attributes, and
        /// trailing commas in objects or arrays are accepted.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new()
        {
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas = true,
        };

        /// <summary>
        /// Callers should check ParseError first. A non-null value means the frame could not be
        /// used. Kind Unknown with a null ParseError means a well-formed frame whose type is not
        /// recognized.
        /// </summary>
        public static ParsedEvent Parse(string json)
        {
            // Catches null before the serializer. A null string would raise ArgumentNullException,
            // which the catch below does not handle.
            if (string.IsNullOrWhiteSpace(json))
            {
                return Fail("empty frame");
            }

            BackendEventDto? dto;
            try
            {
                // A JSON literal "null" deserializes to a null dto without throwing, so the null
                // check below is still needed.
                dto = JsonSerializer.Deserialize<BackendEventDto>(json, Options);
            }
            catch (JsonException ex)
            {
                return Fail($"parse error: {ex.Message}");
            }

            // A missing, blank or JSON-null "type" fails here, so the switch below never sees a
            // null type.
            if (dto is null || string.IsNullOrWhiteSpace(dto.Type))
            {
                return Fail("missing type");
            }

            // Matching is case-insensitive, so "Hello" and "HELLO" both reach Hello, while RawType
            // keeps the original casing. "soniox_raw" gets its own kind but is copied the same way
            // as an unrecognized type.
            return dto.Type.ToLowerInvariant() switch
            {
                "hello" => Hello(dto),
                "bridge_ready" => BridgeReady(dto),
                "translation_tokens" => TranslationTokens(dto),
                "translation_segment" => TranslationSegment(dto),
                "transcription_tokens" => TranscriptionTokens(dto),
                "transcription_segment" => TranscriptionSegment(dto),
                "error" => Error(dto),
                "status" => Status(dto),
                "soniox_raw" => Unknown(EventKind.SonioxRaw, dto),
                _ => Unknown(EventKind.Unknown, dto),
            };
        }

        /// <summary>
        /// When bridge_ready is absent from the hello frame, BridgeReady is reported as false
        /// rather than null.
        /// </summary>
        private static ParsedEvent Hello(BackendEventDto d) => new(
            EventKind.Hello,
            SessionId: d.SessionId,
            TargetLang: d.TargetLang,
            BridgeReady: d.BridgeReady ?? false,
            Tokens: Array.Empty<BackendToken>(),
            Endpoint: false,
            SegmentText: null,
            SegmentStartMs: null,
            SegmentEndMs: null,
            ErrorCode: null,
            ErrorMessage: null,
            ParseError: null,
            StatusCode: null,
            StatusMessage: null,
            RawType: d.Type);

        /// <summary>
        /// BridgeReady is set to true whatever the payload says, and any target_lang in the frame
        /// is dropped.
        /// </summary>
        private static ParsedEvent BridgeReady(BackendEventDto d) => new(
            EventKind.BridgeReady,
            SessionId: d.SessionId,
            TargetLang: null,
            BridgeReady: true,
            Tokens: Array.Empty<BackendToken>(),
            Endpoint: false,
            SegmentText: null,
            SegmentStartMs: null,
            SegmentEndMs: null,
            ErrorCode: null,
            ErrorMessage: null,
            ParseError: null,
            StatusCode: null,
            StatusMessage: null,
            RawType: d.Type);

        /// <summary>
        /// Copies each token and defaults null text to empty. For example, tokens with languages
        /// [null, " TH "] give SourceLanguage "th".
        /// </summary>
        private static ParsedEvent TranslationTokens(BackendEventDto d)
        {
            // A fresh list is built even when "tokens" is absent or null. Tokens is therefore
            // never null, only empty.
            var tokens = new List<BackendToken>();
            if (d.Tokens is not null)
            {
                foreach (var t in d.Tokens)
                {
                    tokens.Add(new BackendToken(
                        t.Text ?? string.Empty,
                        t.IsFinal,
                        t.StartMs,
                        t.EndMs,
                        t.Language));
                }
            }

            return new ParsedEvent(
                EventKind.TranslationTokens,
                SessionId: null,
                TargetLang: null,
                BridgeReady: false,
                Tokens: tokens,
                Endpoint: d.Endpoint ?? false,
                SegmentText: null,
                SegmentStartMs: null,
                SegmentEndMs: null,
                ErrorCode: null,
                ErrorMessage: null,
                ParseError: null,
                StatusCode: null,
                StatusMessage: null,
                RawType: d.Type,
                SourceLanguage: PickLanguage(tokens));
        }

        /// <summary>
        /// Missing text becomes empty, and start and end stay null when absent. SourceLanguage is
        /// passed through exactly as sent, not trimmed or lowercased as on the token path.
        /// </summary>
        private static ParsedEvent TranslationSegment(BackendEventDto d) => new(
            EventKind.TranslationSegment,
            SessionId: null,
            TargetLang: null,
            BridgeReady: false,
            Tokens: Array.Empty<BackendToken>(),
            Endpoint: d.Endpoint ?? false,
            SegmentText: d.Text ?? string.Empty,
            SegmentStartMs: d.StartMs,
            SegmentEndMs: d.EndMs,
            ErrorCode: null,
            ErrorMessage: null,
            ParseError: null,
            StatusCode: null,
            StatusMessage: null,
            RawType: d.Type,
            SourceLanguage: d.SourceLanguage);

        /// <summary>
        /// Same copying as TranslationTokens. Only the Kind differs.
        /// </summary>
        private static ParsedEvent TranscriptionTokens(BackendEventDto d)
        {
            var tokens = new List<BackendToken>();
            if (d.Tokens is not null)
            {
                foreach (var t in d.Tokens)
                {
                    tokens.Add(new BackendToken(
                        t.Text ?? string.Empty,
                        t.IsFinal,
                        t.StartMs,
                        t.EndMs,
                        t.Language));
                }
            }

            return new ParsedEvent(
                EventKind.TranscriptionTokens,
                SessionId: null,
                TargetLang: null,
                BridgeReady: false,
                Tokens: tokens,
                Endpoint: d.Endpoint ?? false,
                SegmentText: null,
                SegmentStartMs: null,
                SegmentEndMs: null,
                ErrorCode: null,
                ErrorMessage: null,
                ParseError: null,
                StatusCode: null,
                StatusMessage: null,
                RawType: d.Type,
                SourceLanguage: PickLanguage(tokens));
        }

        /// <summary>
        /// Same field mapping as TranslationSegment. Only the Kind differs.
        /// </summary>
        private static ParsedEvent TranscriptionSegment(BackendEventDto d) => new(
            EventKind.TranscriptionSegment,
            SessionId: null,
            TargetLang: null,
            BridgeReady: false,
            Tokens: Array.Empty<BackendToken>(),
            Endpoint: d.Endpoint ?? false,
            SegmentText: d.Text ?? string.Empty,
            SegmentStartMs: d.StartMs,
            SegmentEndMs: d.EndMs,
            ErrorCode: null,
            ErrorMessage: null,
            ParseError: null,
            StatusCode: null,
            StatusMessage: null,
            RawType: d.Type,
            SourceLanguage: d.SourceLanguage);

        /// <summary>
        /// A missing code becomes "UNKNOWN". MapErrorCodeToThai does not list that code, so it
        /// falls through to the fallback text.
        /// </summary>
        private static ParsedEvent Error(BackendEventDto d) => new(
            EventKind.Error,
            SessionId: null,
            TargetLang: null,
            BridgeReady: false,
            Tokens: Array.Empty<BackendToken>(),
            Endpoint: false,
            SegmentText: null,
            SegmentStartMs: null,
            SegmentEndMs: null,
            ErrorCode: d.Code ?? "UNKNOWN",
            ErrorMessage: d.Message ?? string.Empty,
            ParseError: null,
            StatusCode: null,
            StatusMessage: null,
            RawType: d.Type);

        /// <summary>
        /// Reads the same "code" and "message" keys as Error but stores them in StatusCode and
        /// StatusMessage. ErrorCode stays null, so status frames never look like errors.
        /// </summary>
        private static ParsedEvent Status(BackendEventDto d) => new(
            EventKind.Status,
            SessionId: null,
            TargetLang: null,
            BridgeReady: false,
            Tokens: Array.Empty<BackendToken>(),
            Endpoint: false,
            SegmentText: null,
            SegmentStartMs: null,
            SegmentEndMs: null,
            ErrorCode: null,
            ErrorMessage: null,
            ParseError: null,
            StatusCode: d.Code ?? "UNKNOWN",
            StatusMessage: d.Message ?? string.Empty,
            RawType: d.Type);

        /// <summary>
        /// Keeps the session, target language and bridge flag so unrecognized frames can still be
        /// inspected. Tokens and segment fields are discarded.
        /// </summary>
        private static ParsedEvent Unknown(EventKind kind, BackendEventDto d) => new(
            kind,
            SessionId: d.SessionId,
            TargetLang: d.TargetLang,
            BridgeReady: d.BridgeReady ?? false,
            Tokens: Array.Empty<BackendToken>(),
            Endpoint: false,
            SegmentText: null,
            SegmentStartMs: null,
            SegmentEndMs: null,
            ErrorCode: null,
            ErrorMessage: null,
            ParseError: null,
            StatusCode: null,
            StatusMessage: null,
            RawType: d.Type);

        /// <summary>
        /// RawType is left null here. This separates frames that failed to parse from well-formed
        /// frames of an unknown type, which keep their RawType.
        /// </summary>
        private static ParsedEvent Fail(string reason) => new(
            EventKind.Unknown,
            SessionId: null,
            TargetLang: null,
            BridgeReady: false,
            Tokens: Array.Empty<BackendToken>(),
            Endpoint: false,
            SegmentText: null,
            SegmentStartMs: null,
            SegmentEndMs: null,
            ErrorCode: null,
            ErrorMessage: null,
            ParseError: reason,
            StatusCode: null,
            StatusMessage: null,
            RawType: null);

        /// <summary>
        /// Matches the code exactly and case-sensitively against a fixed set of codes. For an
        /// unlisted or null code it returns the fallback, or a generic Thai message when the
        /// fallback is null or blank. For example, ("IDLE_TIMEOUT", "x") ignores "x" and returns
        /// the mapped text, while ("UNKNOWN", "busy") returns "busy".
        /// </summary>
        public static string MapErrorCodeToThai(string? code, string? fallback)
        {
            return code switch
            {
                "FEATURE_DISABLED" => "ระบบแปลเสียงยังไม่เปิดใช้งาน",
                "SONIOX_BACKEND_NOT_CONFIGURED" => "ระบบแปลเสียงยังไม่พร้อมใช้งาน กรุณาติดต่อผู้ดูแลระบบ",
                "SONIOX_BACKEND_ERROR" => "เกิดข้อผิดพลาดจากระบบแปลเสียง กรุณาลองใหม่",
                "AUTH_INVALID" => "เซสชันผู้ใช้หมดอายุ กรุณาเข้าสู่ระบบใหม่",
                "CONCURRENT_LIMIT" => "มีเซสชันแปลเสียงทำงานอยู่แล้ว",
                "IDLE_TIMEOUT" => "หยุดแปลเสียงเพราะไม่มีเสียงเข้า",
                "NOT_FOUND" => "ไม่พบบริการแปลเสียง กรุณาติดต่อผู้ดูแลระบบ",
                "AUDIO_RATE_TOO_HIGH" => "เสียงที่ส่งผิดรูปแบบ กรุณาลองใหม่",
                _ => string.IsNullOrWhiteSpace(fallback) ? "เกิดข้อผิดพลาดในการแปลเสียง" : fallback!,
            };
        }

        /// <summary>
        /// Scans the tokens in order and returns the first non-blank language, trimmed and
        /// lowercased. It returns null when the list is empty or no token carries a language.
        /// </summary>
        private static string? PickLanguage(IEnumerable<BackendToken> tokens)
        {
            foreach (var t in tokens)
            {
                if (!string.IsNullOrWhiteSpace(t.Language))
                {
                    return t.Language!.Trim().ToLowerInvariant();
                }
            }

            return null;
        }

        /// <summary>
        /// Values follow declaration order from Unknown = 0. Inserting a member in the middle
        /// shifts the numbers of every member after it. Unknown covers both failed frames and
        /// unrecognized types.
        /// </summary>
        public enum EventKind
        {
            Unknown = 0,
            Hello,
            BridgeReady,
            TranslationTokens,
            TranslationSegment,
            Error,
            SonioxRaw,
            Status,
            TranscriptionTokens,
            TranscriptionSegment,
        }

        /// <summary>
        /// Times are in milliseconds and stay null when the backend omits them. Text is never null
        /// when the parser builds the token.
        /// </summary>
        public sealed record BackendToken(
            string Text,
            bool IsFinal,
            int? StartMs,
            int? EndMs,
            string? Language = null);

        /// One parsed backend frame.
        public sealed record ParsedEvent(
            EventKind Kind,
            string? SessionId,
            string? TargetLang,
            bool BridgeReady,
            IReadOnlyList<BackendToken> Tokens,
            bool Endpoint,
            string? SegmentText,
            int? SegmentStartMs,
            int? SegmentEndMs,
            string? ErrorCode,
            string? ErrorMessage,
            string? ParseError,
            string? StatusCode = null,
            string? StatusMessage = null,
            string? RawType = null,
            string? SourceLanguage = null);

        /// JSON shape for a backend frame (subset used by the Mac client).
        private sealed class BackendEventDto
        {
            [JsonPropertyName("type")]
            public string? Type { get; set; }

            [JsonPropertyName("session_id")]
            public string? SessionId { get; set; }

            [JsonPropertyName("target_lang")]
            public string? TargetLang { get; set; }

            /// <summary>
            /// Nullable so an absent key can be told apart from an explicit false. The factories
            /// then choose the default.
            /// </summary>
            [JsonPropertyName("bridge_ready")]
            public bool? BridgeReady { get; set; }

            [JsonPropertyName("tokens")]
            public List<BackendTokenDto>? Tokens { get; set; }

            [JsonPropertyName("endpoint")]
            public bool? Endpoint { get; set; }

            [JsonPropertyName("text")]
            public string? Text { get; set; }

            [JsonPropertyName("start_ms")]
            public int? StartMs { get; set; }

            [JsonPropertyName("end_ms")]
            public int? EndMs { get; set; }

            /// <summary>
            /// Shared by error and status frames, and routed to ErrorCode or StatusCode depending
            /// on the type.
            /// </summary>
            [JsonPropertyName("code")]
            public string? Code { get; set; }

            [JsonPropertyName("message")]
            public string? Message { get; set; }

            /// <summary>
            /// Read only by the segment kinds. Token kinds derive the language from their tokens
            /// instead.
            /// </summary>
            [JsonPropertyName("source_language")]
            public string? SourceLanguage { get; set; }
        }

        private sealed class BackendTokenDto
        {
            [JsonPropertyName("text")]
            public string? Text { get; set; }

            /// <summary>
            /// Non-nullable, so a token without is_final deserializes as not final.
            /// </summary>
            [JsonPropertyName("is_final")]
            public bool IsFinal { get; set; }

            [JsonPropertyName("start_ms")]
            public int? StartMs { get; set; }

            [JsonPropertyName("end_ms")]
            public int? EndMs { get; set; }

            [JsonPropertyName("language")]
            public string? Language { get; set; }
        }
    }
}
