/*
 * Turns one HL7 ORU^R01 message from the analyzer into an AnalysisResult holding a specimen ID and
 * a map from test code to value. Parse strips any MLLP wrapper and walks the segments once. It
 * rejects other message types by MSH-9 and collects PID-2 and the OBR identifiers, while each
 * usable OBX adds or overwrites one result. Only after the walk does ResolveSpecimenIdForLis
 * choose the ID, and the result is dropped unless an ID and at least one value exist. IsHeartbeat
 * reads MSH-16 independently of Parse.
 */
using System;
using EasyAnalyzerGateway.Core.Models;

namespace InMorph.Parsers
{
    /// <summary>
    /// Парсер HL7 2.3.1 ORU^R01 от InMorph.
    /// ОБЯЗАТЕЛЬНЫЕ поля для результата: PID-2 (SampleId) и OBX (код теста + результат).
    /// Остальные - опциональны и могут игнорироваться.
    /// </summary>
    public class InMorphOruR01Parser
    {
        /// <summary>
        /// Парсинг HL7 ORU^R01 сообщения
        /// </summary>
        /// <param name="hl7Message">HL7 сообщение в строке (в т.ч. с MLLP: 0x0B ... 0x1C 0x0D)</param>
        /// <returns>Результат анализа или null в случае ошибки</returns>
        public AnalysisResult Parse(string hl7Message)
        {
            if (string.IsNullOrWhiteSpace(hl7Message))
                return null;

            // Framing bytes are removed first, so raw wire text and payloads already unwrapped by
            // the TCP server both parse.
            var raw = RemoveMllpWrapper(hl7Message);
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            // CR, LF and CRLF segment endings are all accepted, and blank lines vanish.
            var segments = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0)
                return null;

            // The local clock is only a fallback; a parsable OBR-7 replaces it.
            var result = new AnalysisResult
            {
                AnalysisDateTime = DateTime.Now
            };

            // OBR-4.3: numeric test number, used as fallback for LIS SampleId when PID-2 is empty.
            string obr2Placer = null;
            string obr3Filler = null;
            string obr4TestNumber = null;
            string pid2SampleId = null;

            foreach (var segment in segments)
            {
                // Segments are matched by prefix in any letter case; segments other than MSH, PID,
                // OBR and OBX are ignored.
                if (segment.StartsWith("MSH|", StringComparison.OrdinalIgnoreCase))
                {
                    // Проверка типа сообщения
                    var mshFields = segment.Split('|');
                    // fields[8] is MSH-9 because MSH-1 is the separator itself. The test is a
                    // case-insensitive substring search, so ORU^R01^ORU_R01 passes. An MSH with
                    // nine or fewer fields skips the test, and the message is still parsed.
                    if (mshFields.Length > 8)
                    {
                        // MSH-9 может содержать ^ и additional info, проверяем вхождение
                        if (mshFields[8].IndexOf("ORU^R01", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            // Если это не ORU^R01, прекращаем парсинг
                            return null;
                        }
                    }
                }
                else if (segment.StartsWith("PID|", StringComparison.OrdinalIgnoreCase))
                {
                    // PID-2: идентификатор пробы
                    pid2SampleId = ExtractHl7Component(segment, 2);
                }
                else if (segment.StartsWith("OBR|", StringComparison.OrdinalIgnoreCase))
                {
                    // Each OBR replaces all three identifiers, so with several OBR segments the
                    // last one wins. If that last OBR has fewer than four fields, all three become
                    // null.
                    ParseOBR(segment, result, out obr2Placer, out obr3Filler, out obr4TestNumber);
                }
                else if (segment.StartsWith("OBX|", StringComparison.OrdinalIgnoreCase))
                {
                    // Results from every OBX go into one map whatever OBR they follow, so panel
                    // membership is not kept.
                    ParseOBX(segment, result);
                }
            }

            // Валидация обязательных полей (проверяем после обработки всех сегментов)
            result.SpecimenId = ResolveSpecimenIdForLis(obr2Placer, obr3Filler, pid2SampleId, obr4TestNumber);

            // Both are required: results without a usable ID, or an ID with every OBX skipped,
            // yield null.
            if (string.IsNullOrEmpty(result.SpecimenId) || result.Results.Count == 0)
                return null;

            return result;
        }

        /// <summary>
        /// Парсинг HL7 ORU^R01 сообщения (из байтов)
        /// </summary>
        /// <param name="hl7Bytes">HL7 сообщение в байтах</param>
        /// <returns>Результат анализа или null в случае ошибки</returns>
        public AnalysisResult Parse(byte[] hl7Bytes)
        {
            if (hl7Bytes == null || hl7Bytes.Length == 0)
                return null;

            // 0x0B, 0x1C and 0x0D are single bytes in UTF-8 and decode to the same character
            // values, so RemoveMllpWrapper still finds them.
            var hl7String = System.Text.Encoding.UTF8.GetString(hl7Bytes);
            return Parse(hl7String);
        }

        /// <summary>
        /// Снимает MLLP-обёртку (0x0B в начале, 0x1C 0x0D в конце) для парсинга сегментов
        /// </summary>
        private static string RemoveMllpWrapper(string message)
        {
            if (string.IsNullOrEmpty(message))
                return string.Empty;

            int start = 0;
            int end = message.Length;

            // The start byte and the END CR pair are removed independently; a trailing END without
            // CR stays in the text.
            if (message[0] == 0x0B)
                start = 1;
            if (end >= 2 && message[end - 2] == 0x1C && message[end - 1] == 0x0D)
                end -= 2;

            // Handles input that is only wrapper, such as START END CR, which leaves nothing to
            // parse.
            if (end <= start)
                return string.Empty;

            return message.Substring(start, end - start);
        }

        /// <summary>
        /// Парсинг OBR сегмента.
        /// </summary>
        private static void ParseOBR(string segment, AnalysisResult result,
            out string obr2Placer, out string obr3Filler, out string obr4TestNumber)
        {
            obr2Placer = null;
            obr3Filler = null;
            obr4TestNumber = null;

            var fields = segment.Split('|');
            // fields[n] is OBR-n here because fields[0] holds the segment name; OBR-3 must exist
            // for the segment to count.
            if (fields.Length < 4)
                return;

            obr2Placer = fields.Length > 2 ? ExtractHl7Component(fields[2]) : null;
            obr3Filler = fields.Length > 3 ? ExtractHl7Component(fields[3]) : null;
            obr4TestNumber = ExtractObr4TestNumber(fields);

            // OBR-7: Observation Date/Time (опциональное поле, но полезное для временной метки)
            if (fields.Length > 7 && !string.IsNullOrWhiteSpace(fields[7]))
            {
                // OBR-7 must match yyyyMMddHHmmss exactly. Other lengths or a time zone suffix are
                // ignored, and the previous time stays.
                if (DateTime.TryParseExact(fields[7].Trim(), 
                    "yyyyMMddHHmmss", 
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var obsDateTime))
                {
                    result.AnalysisDateTime = obsDateTime;
                }
            }
        }

        /// <summary>
        /// OBR-4 = observation identifier. Format: CWE^text^observation_sub_id.
        /// For panels the test number is in the third subcomponent (e.g. "CBC^CBC^730706").
        /// </summary>
        private static string ExtractObr4TestNumber(string[] fields)
        {
            if (fields.Length <= 4)
                return null;

            string obr4 = fields[4];
            if (string.IsNullOrWhiteSpace(obr4))
                return null;

            string[] components = obr4.Split('^');
            // Returns the third component trimmed; for example, WBC^^123 gives 123. Fewer than
            // three components give null.
            return components.Length > 2 ? components[2].Trim() : null;
        }

        /// <summary>
        /// Парсинг OBX сегмента.
        /// ОБЯЗАТЕЛЬНЫЕ поля: OBX-3 (код теста) и OBX-5 (результат).
        /// OBX-2 (тип значения) и OBX-11 (статус X) используются для отбраковки.
        /// </summary>
        private static void ParseOBX(string segment, AnalysisResult result)
        {
            var fields = segment.Split('|');
            // OBX-5 must exist as a field position, or the segment is skipped.
            if (fields.Length < 6)
                return;

            string obx2ValueType = fields.Length > 2 ? fields[2].Trim() : string.Empty;
            // Encapsulated, reference-pointer and CDA values are dropped before the code is even
            // read.
            if (IsSkippedValueType(obx2ValueType))
                return;

            // OBX-11 equal to X, the HL7 status for results that cannot be obtained, drops the
            // observation.
            if (fields.Length > 11 && string.Equals(fields[11].Trim(), "X", StringComparison.OrdinalIgnoreCase))
                return;

            // OBX-3: Observation Identifier - полный CWE^text — для LIS берём только код до первого '^'
            string obx3 = fields.Length > 3 ? fields[3] : null;
            if (string.IsNullOrWhiteSpace(obx3))
                return;
            string testCode = BuildObx3ForAdapter(obx3);
            if (string.IsNullOrEmpty(testCode))
                return;

            // OBX-5: Observation Value - ОБЯЗАТЕЛЬНОЕ поле
            // Примечание: InMorph иногда отправляет * перед значением - это нужно удалить
            string valueString = fields.Length > 5 ? fields[5] : string.Empty;
            if (valueString == null)
                valueString = string.Empty;
            // The value is trimmed before leading asterisks are removed, so " **12.5 " becomes
            // 12.5, while a trailing asterisk as in 12.5* stays.
            valueString = valueString.Trim();
            
            // Удаляем звездочку, если она есть
            valueString = valueString.TrimStart('*');

            if (IsLikelyBinaryPayload(obx2ValueType, valueString))
                return;

            // A repeated test code keeps its last value, and an empty OBX-5 is stored as an empty
            // string.
            result.Results[testCode] = valueString;
        }

        /// <summary>Graphic / encapsulated / complex payloads - ignore for LIS.</summary>
        private static bool IsSkippedValueType(string valueType)
        {
            if (string.IsNullOrEmpty(valueType))
                return false;

            return valueType.Equals("ED", StringComparison.OrdinalIgnoreCase)
                || valueType.Equals("RP", StringComparison.OrdinalIgnoreCase)
                || valueType.Equals("CDA", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsLikelyBinaryPayload(string valueType, string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;

            if (valueType.Equals("ED", StringComparison.OrdinalIgnoreCase))
                return true;

            // Values longer than 512 characters that contain ^ and mention Base64, image or
            // application in any case are treated as embedded files. Shorter values are never
            // dropped by this test.
            if (value.Length > 512 && value.IndexOf('^') >= 0)
            {
                string upper = value.ToUpperInvariant();
                if (upper.Contains("BASE64") || upper.Contains("IMAGE") || upper.Contains("APPLICATION"))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// LIS ждёт только буквенный код теста в OBX-3 (например RBC, HGB), как у других анализаторов.
        /// Из CWE в OBX-3 берётся код до первого '^'; если он пуст — всё поле целиком.
        /// </summary>
        private static string BuildObx3ForAdapter(string codeField)
        {
            string[] components = codeField.Split('^');
            string firstComponent = components.Length > 0 ? components[0].Trim() : string.Empty;

            // Example: ^WBC has an empty first component, so the whole trimmed text ^WBC becomes
            // the code.
            if (string.IsNullOrEmpty(firstComponent))
                return codeField.Trim();

            return firstComponent;
        }

        /// <summary>
        /// SpecimenId для AnalyzerResultDto (LIS SamplId): PID-2 → OBR-4.3 → OBR-3 → OBR-2.
        /// </summary>
        private static string ResolveSpecimenIdForLis(string obr2Placer, string obr3Filler,
            string pid2SampleId, string obr4TestNumber)
        {
            // Example: with PID-2 empty, OBR-4 CBC^CBC^730706 and OBR-3 F1, the ID is 730706;
            // OBR-2 is used only when all the others are blank.
            if (!string.IsNullOrWhiteSpace(pid2SampleId))
                return pid2SampleId.Trim();

            if (!string.IsNullOrWhiteSpace(obr4TestNumber))
                return obr4TestNumber.Trim();

            if (!string.IsNullOrWhiteSpace(obr3Filler))
                return obr3Filler.Trim();

            if (!string.IsNullOrWhiteSpace(obr2Placer))
                return obr2Placer.Trim();

            return null;
        }

        /// <summary>
        /// Извлечение первого компонента из HL7 поля (разделенного ^)
        /// </summary>
        private static string ExtractHl7Component(string field)
        {
            if (string.IsNullOrWhiteSpace(field))
                return null;

            var components = field.Split('^');
            // Split always yields at least one element, so this returns the trimmed text before
            // the first ^.
            return components.Length > 0 ? components[0].Trim() : null;
        }

        /// <summary>
        /// Извлечение компонента из определенного поля сегмента
        /// </summary>
        private static string ExtractHl7Component(string segment, int fieldIndex)
        {
            if (string.IsNullOrWhiteSpace(segment))
                return null;

            var splitFields = segment.Split('|');
            // fieldIndex is the position after splitting on '|', which equals the HL7 field number
            // for every segment except MSH.
            if (splitFields.Length <= fieldIndex)
                return null;

            return ExtractHl7Component(splitFields[fieldIndex]);
        }

        /// <summary>
        /// Проверка, является ли сообщение heartbeat (MSH-16 = 1) или обычным результатом
        /// </summary>
        public static bool IsHeartbeat(string hl7Message)
        {
            if (string.IsNullOrWhiteSpace(hl7Message))
                return false;

            // Only the first MSH is examined, and fields[15] is MSH-16 because MSH-1 is the
            // separator. A message with a shorter MSH, or with no MSH, is not a heartbeat.
            var raw = RemoveMllpWrapper(hl7Message);
            var segments = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var segment in segments)
            {
                if (segment.StartsWith("MSH|", StringComparison.OrdinalIgnoreCase))
                {
                    var fields = segment.Split('|');
                    if (fields.Length > 15)
                        return string.Equals(fields[15].Trim(), "1", StringComparison.OrdinalIgnoreCase);
                    return false;
                }
            }

            return false;
        }
    }
}
