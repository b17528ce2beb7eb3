/*
 * Checks an InMorphAdapterConfiguration and collects every problem as a Russian message instead of
 * stopping at the first one. Validate runs the checks in a fixed order: adapter host, HL7 port,
 * equipment code, log retention, the notification settings through ValidateNotificationSettings,
 * and last the listen port. The messages come out in that order. For the host, text made only of
 * digits and dots is checked as IPv4; anything else must match the hostname pattern.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using EasyAnalyzerGateway.Core.Configuration;
using InMorph.Notifications;

namespace InMorph.Configuration
{
    /// <summary>
    /// Валидатор конфигурации InMorph
    /// </summary>
    public class InMorphConfigValidator
    {
        private readonly InMorphAdapterConfiguration _config;

        public InMorphConfigValidator(InMorphAdapterConfiguration config)
        {
            _config = config;
        }

        /// <summary>
        /// Валидация конфигурации
        /// </summary>
        public ValidationResult Validate()
        {
            // Every check runs regardless of earlier failures, so one call reports every bad
            // field.
            var errors = new List<string>();

            // Валидация AdapterHost (hostname или IPv4, maxlength=253 для DNS)
            if (string.IsNullOrWhiteSpace(_config.AdapterHost))
            {
                errors.Add("Адрес адаптера не указан");
            }
            else if (_config.AdapterHost.Length > 253)
            {
                errors.Add("Адрес адаптера слишком длинный");
            }
            else if (!IsValidHostOrIp(_config.AdapterHost))
            {
                errors.Add("Адрес адаптера имеет неверный формат (ожидается IPv4 или hostname)");
            }

            // Валидация AdapterPort
            if (_config.AdapterPort <= 0 || _config.AdapterPort > 65535)
            {
                errors.Add("Порт HL7 должен быть от 1 до 65535");
            }

            // Валидация EquipmentId (5-128 символов согласно API spec)
            if (string.IsNullOrWhiteSpace(_config.EquipmentId))
            {
                errors.Add("Код оборудования не указан");
            }
            else if (_config.EquipmentId.Length < InMorphEquipmentIdLimits.MinLength || 
                     _config.EquipmentId.Length > InMorphEquipmentIdLimits.MaxLength)
            {
                // The length test comes before the character test so that a wrong length gets its
                // own message. EquipmentIdRegex repeats the same bounds.
                errors.Add($"Код оборудования должен быть от {InMorphEquipmentIdLimits.MinLength} до {InMorphEquipmentIdLimits.MaxLength} символов");
            }
            else if (!EquipmentIdRegex.IsMatch(_config.EquipmentId))
            {
                errors.Add("Код оборудования содержит недопустимые символы (разрешены A-Z, a-z, 0-9, -, _)");
            }

            // Валидация LogRetentionDays
            if (_config.LogRetentionDays < 0)
            {
                // Retention is accepted from 0 to 365 days inclusive.
                errors.Add("Срок хранения логов не может быть отрицательным");
            }
            else if (_config.LogRetentionDays > 365)
            {
                errors.Add("Срок хранения логов не может превышать 365 дней");
            }

            ValidateNotificationSettings(errors);

            // The listen port is checked like AdapterPort but independently of it; a value of 0
            // fails here.
            if (_config.TcpListenPort <= 0 || _config.TcpListenPort > 65535)
                errors.Add("Порт для приёма от InMorph должен быть от 1 до 65535");

            // Возвращаем результат
            if (errors.Count == 0)
            {
                return ValidationResult.Success();
            }

            return ValidationResult.Failure(errors.ToArray());
        }

        /// <summary>
        /// Dot-separated labels of 1 to 63 characters, each starting and ending with a letter or
        /// digit, with hyphens allowed inside and no trailing dot. Example: abc-1.xyz matches,
        /// while -abc.xyz and abc..xyz do not.
        /// </summary>
        private static readonly Regex HostnameRegex = new Regex(
            @"^(?:(?:[a-zA-Z0-9](?:[a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?\.)*[a-zA-Z0-9](?:[a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?)$",
            RegexOptions.Compiled);

        /// <summary>
        /// The interpolated pattern becomes ^[A-Za-z0-9_-]{5,128}$: the tripled braces produce
        /// literal braces around the two limits.
        /// </summary>
        private static readonly Regex EquipmentIdRegex = new Regex(
            $@"^[A-Za-z0-9_-]{{{InMorphEquipmentIdLimits.MinLength},{InMorphEquipmentIdLimits.MaxLength}}}$",
            RegexOptions.Compiled);

        private void ValidateNotificationSettings(List<string> errors)
        {
            const int minPolling = InMorphNotificationConstants.MinNotificationsPollingIntervalSeconds;
            const int maxPolling = InMorphNotificationConstants.MaxNotificationsPollingIntervalSeconds;

            // With notifications on, the HTTP API port must be set. With them off, 0 counts as not
            // set and passes, and only a non-zero value outside 1 to 65535 is reported.
            if (_config.NotificationsEnabled)
            {
                if (_config.AdapterHttpPort <= 0 || _config.AdapterHttpPort > 65535)
                {
                    errors.Add("Порт HTTP API должен быть от 1 до 65535 (нужен для уведомлений)");
                }
            }
            else if (_config.AdapterHttpPort != 0 &&
                     (_config.AdapterHttpPort < 0 || _config.AdapterHttpPort > 65535))
            {
                errors.Add("Порт HTTP API должен быть от 1 до 65535");
            }

            // The polling interval is checked even when notifications are off; the range is
            // inclusive at both ends.
            if (_config.NotificationsPollingIntervalSeconds < minPolling ||
                _config.NotificationsPollingIntervalSeconds > maxPolling)
            {
                errors.Add($"Интервал опроса уведомлений должен быть от {minPolling} до {maxPolling} секунд");
            }
        }

        private bool IsValidHostOrIp(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
                return false;

            if (LooksLikeIP(host))
                return IsValidIPv4(host);

            return HostnameRegex.IsMatch(host) && host.Length <= 253;
        }

        /// <summary>
        /// Простая проверка что строка похожа на IP (все символы - цифры и точки)
        /// </summary>
        private bool LooksLikeIP(string str)
        {
            if (string.IsNullOrEmpty(str))
                return false;

            foreach (char c in str)
            {
                if ((c < '0' || c > '9') && c != '.')
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Валидация IPv4 адреса с полной проверкой на заведомо неверные значения
        /// </summary>
        private bool IsValidIPv4(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
                return false;

            // Exactly four parts are required, and an empty part, as in 10..0.1, fails the parse
            // below.
            var parts = ip.Split('.');
            if (parts.Length != 4)
                return false;

            foreach (var part in parts)
            {
                // Проверка что часть не пустая и содержит только цифры
                if (!int.TryParse(part, out var num))
                    return false;

                // Проверка диапазона 0-255
                if (num < 0 || num > 255)
                    return false;

                // Запрет ведущих нулей (кроме случая с "0" сам по себе)
                // Исключение: "0.0.0.0" должно быть валидным
                if (part.Length > 1 && part[0] == '0')
                    return false;
            }

            return true;
        }
    }
}
