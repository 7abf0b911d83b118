/*
 * Unit tests for the plug-in's stateless helpers, with no host involved. They cover the tagged
 * delivery comment builder, the JSON converter that picks an ECS class by its Type field, ride
 * status parsing and labels, and phone formatting.
 */
using System;
using System.Linq;
using iikoTransport.EmployeesService.Contracts.FrontPlugin;
using iikoTransport.EmployeesService.Contracts.FrontPlugin.OneSync;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.LogisticsConnectorPlugin.Converters;
using Resto.Front.Api.LogisticsConnectorPlugin.Extensions;
using Resto.Front.Api.LogisticsConnectorPlugin.Helpers;
using Xunit;

namespace LogisticsConnectorPlugin.Tests
{
    public class DeliveryCommentBuilderTests
    {
        [Fact]
        public void AddsReplacesAndRemovesTheTaggedInfo()
        {
            // The info goes first, with the "3pl: " tag and a blank line before the operator's
            // text; adding again replaces only that first part.
            var comment = DeliveryCommentBuilder.AddOrReplaceInfo("Позвонить за час", "Доставлен");
            Assert.Equal("3pl: Доставлен\n\nПозвонить за час", comment);
            Assert.Equal("3pl: В пути\n\nПозвонить за час", DeliveryCommentBuilder.AddOrReplaceInfo(comment, "В пути"));
            Assert.Equal("3pl: В пути", DeliveryCommentBuilder.AddOrReplaceInfo(null, "В пути"));

            // The tagged part is removed when the given info matches or is null; a comment made
            // only of the tag becomes empty.
            Assert.Equal("Позвонить за час", DeliveryCommentBuilder.RemoveInfo(comment, "Доставлен"));
            Assert.Equal("Позвонить за час", DeliveryCommentBuilder.RemoveInfo(comment, null));
            Assert.Equal("", DeliveryCommentBuilder.RemoveInfo("3pl: Доставлен", "Доставлен"));
        }

        [Fact]
        public void RemoveLeavesOtherInfoAndUntaggedCommentsAsTheyAre()
        {
            // A different info leaves the tagged part in place; text without a tag and a null
            // comment come back unchanged.
            Assert.Equal("3pl: В пути\n\nЗвонить", DeliveryCommentBuilder.RemoveInfo("3pl: В пути\n\nЗвонить", "Доставлен"));
            Assert.Equal("Звонить", DeliveryCommentBuilder.RemoveInfo("Звонить", null));
            Assert.Null(DeliveryCommentBuilder.RemoveInfo(null, "Доставлен"));
        }

        [Fact]
        public void ResultIsCutTo500Characters()
        {
            // The prefix "3pl: В пути\n\n" is 13 characters, so the 600-character text makes 613,
            // which is cut to the first 500: the end of the operator's text is lost, not the tag.
            var comment = DeliveryCommentBuilder.AddOrReplaceInfo(new string('к', 600), "В пути");
            Assert.Equal(500, comment.Length);
            Assert.StartsWith("3pl: В пути\n\nккк", comment);
        }
    }

    public class EcsSystemConverterTests
    {
        /// <summary>
        /// The converter is passed in, so the "Type" field decides the concrete class.
        /// </summary>
        private static T Parse<T>(string json) => JsonConvert.DeserializeObject<T>(json, new EcsSystemConverter());

        [Fact]
        public void EachKindBecomesItsOwnContractClass()
        {
            var id = Guid.NewGuid();
            var oneSync = Parse<BaseEcsSystem>($"{{\"Type\":\"OneSync\",\"Id\":\"{id}\",\"IsActive\":true,\"EcsMode\":\"Auto\"}}");
            // Fields missing from the JSON keep their defaults.
            var yandex = Parse<BaseEcsSystem>("{\"Type\":\"Yandex\",\"IsActive\":false}");

            Assert.IsType<OneSyncEcsSystem>(oneSync);
            Assert.Equal(id, oneSync.Id);
            Assert.True(oneSync.IsActive);
            Assert.Equal("Auto", oneSync.EcsMode);
            Assert.IsType<YandexEcsSystem>(yandex);
            Assert.False(yandex.IsActive);
        }

        [Fact]
        public void AListWithTwoKindsKeepsEachKind()
        {
            // The converter also applies to list elements, and the order of the list is kept.
            var response = Parse<GetEcsListResponse>("{\"EcsInfo\":[{\"Type\":\"Yandex\"},{\"Type\":\"OneSync\",\"IsActive\":true}]}");

            Assert.Equal(new[] { typeof(YandexEcsSystem), typeof(OneSyncEcsSystem) }, response.EcsInfo.Select(s => s.GetType()));
        }

        [Fact]
        public void AnUnknownKindIsRefused()
        {
            // A Type with no matching class makes deserialization fail.
            Assert.Throws<JsonSerializationException>(() => Parse<BaseEcsSystem>("{\"Type\":\"Pigeon\"}"));
        }
    }

    public class RideStatusTests
    {
        [Fact]
        public void EveryStatusNameIsReadBackFromText()
        {
            // Every enum value parses back from its exact name.
            foreach (RideStatus status in Enum.GetValues(typeof(RideStatus)))
                Assert.Equal(status, RideStatusHelper.ConvertFrom(status.ToString()));
        }

        [Fact]
        public void TextInLabelOut()
        {
            // A status with a label shows that label; one without a label, such as InDelivery,
            // shows its name.
            Assert.Equal("Поиск курьера", RideStatusHelper.ConvertFrom("CourierSearch").ToUserString());
            Assert.Equal("Отменён", RideStatusHelper.ConvertFrom("Cancelled").ToUserString());
            Assert.Equal("InDelivery", RideStatusHelper.ConvertFrom("InDelivery").ToUserString());
        }

        [Fact]
        public void UnknownOrEmptyTextThrows()
        {
            // Matching is case-sensitive, and null throws as well.
            Assert.Throws<ArgumentException>(() => RideStatusHelper.ConvertFrom("cancelled"));
            Assert.Throws<ArgumentException>(() => RideStatusHelper.ConvertFrom(null));
        }
    }

    public class PhoneHelperTests
    {
        [Fact]
        public void TheExtensionFollowsThePhoneInTheResourceFormat()
        {
            // A blank extension is left out, leaving just the number.
            Assert.Equal("79998887755 доб. 123", PhoneHelper.GetPhoneString("79998887755", "123"));
            Assert.Equal("79998887755", PhoneHelper.GetPhoneString("79998887755", " "));
        }
    }
}
