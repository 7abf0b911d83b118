using Resto.Front.Api.LogisticsConnectorPlugin.Helpers;
using Xunit;

namespace LogisticsConnectorPlugin.Tests
{
    public class DeliveryCommentBuilderTests
    {
        [Fact]
        public void AddsReplacesAndRemovesTheTaggedInfo()
        {
            var comment = DeliveryCommentBuilder.AddOrReplaceInfo("Позвонить за час", "Доставлен");
            Assert.Equal("3pl: Доставлен\n\nПозвонить за час", comment);
            Assert.Equal("3pl: В пути\n\nПозвонить за час", DeliveryCommentBuilder.AddOrReplaceInfo(comment, "В пути"));
            Assert.Equal("Позвонить за час", DeliveryCommentBuilder.RemoveInfo(comment, "Доставлен"));
        }
    }
}
