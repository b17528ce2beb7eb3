/*
 * Validation is tested by starting from a configuration that passes and breaking one field at a
 * time. Each broken field must yield exactly its own message and no other. GoodConfiguration
 * builds a new object on each call, so a change made in one theory case never reaches another.
 */
using System;
using InMorph.Configuration;
using Xunit;

namespace InMorph.Tests
{
    public class InMorphConfigValidatorTests
    {
        /// <summary>
        /// Fields not set here keep their class defaults, so PassesGoodConfiguration also proves
        /// that the default TcpListenPort, polling interval and notification flag are valid.
        /// </summary>
        private static InMorphAdapterConfiguration GoodConfiguration() => new InMorphAdapterConfiguration
        {
            AdapterHost = "localhost",
            AdapterPort = 1080,
            AdapterHttpPort = 8085,
            EquipmentId = "INMORPH-01",
            LogRetentionDays = 30
        };

        [Fact]
        public void PassesGoodConfiguration()
        {
            Assert.True(new InMorphConfigValidator(GoodConfiguration()).Validate().IsValid);
        }

        public static TheoryData<Action<InMorphAdapterConfiguration>, string> WrongFields =>
            new TheoryData<Action<InMorphAdapterConfiguration>, string>
            {
                { c => c.AdapterHost = "", "Адрес адаптера не указан" },
                { c => c.AdapterHost = new string('a', 254), "Адрес адаптера слишком длинный" },
                { c => c.AdapterHost = "bad_host!", "Адрес адаптера имеет неверный формат (ожидается IPv4 или hostname)" },
                { c => c.AdapterHost = "1.2.3.999", "Адрес адаптера имеет неверный формат (ожидается IPv4 или hostname)" },
                { c => c.AdapterPort = 65536, "Порт HL7 должен быть от 1 до 65535" },
                { c => c.EquipmentId = "", "Код оборудования не указан" },
                { c => c.EquipmentId = "ABCD", "Код оборудования должен быть от 5 до 128 символов" },
                { c => c.EquipmentId = "INMORPH 01", "Код оборудования содержит недопустимые символы (разрешены A-Z, a-z, 0-9, -, _)" },
                { c => c.LogRetentionDays = -1, "Срок хранения логов не может быть отрицательным" },
                { c => c.LogRetentionDays = 366, "Срок хранения логов не может превышать 365 дней" },
                { c => c.AdapterHttpPort = 0, "Порт HTTP API должен быть от 1 до 65535 (нужен для уведомлений)" },
                {
                    c =>
                    {
                        // With notifications off, the same HTTP port range check gives the message
                        // without the note about notifications that the port-0 case above carries.
                        c.NotificationsEnabled = false;
                        c.AdapterHttpPort = 70000;
                    },
                    "Порт HTTP API должен быть от 1 до 65535"
                },
                { c => c.NotificationsPollingIntervalSeconds = 14, "Интервал опроса уведомлений должен быть от 15 до 3600 секунд" },
                { c => c.TcpListenPort = 0, "Порт для приёма от InMorph должен быть от 1 до 65535" }
            };

        [Theory]
        [MemberData(nameof(WrongFields))]
        public void GivesMessageOfEachWrongField(Action<InMorphAdapterConfiguration> makeWrong, string expected)
        {
            var config = GoodConfiguration();
            makeWrong(config);

            // Comparing the whole Errors array checks both the text and that Validate reported one
            // error only.
            Assert.Equal(new[] { expected }, new InMorphConfigValidator(config).Validate().Errors);
        }
    }
}
