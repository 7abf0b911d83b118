/*
 * Puts a tagged line "3pl: <info>" at the head of a delivery comment and can remove it again.
 * AddOrReplaceInfo strips any earlier tagged block and then has BuildComment write the new one. It
 * then cuts the result to 500 characters. RemoveInfo strips the block only when its tag line
 * matches the given info.
 */
using Resto.Front.Api.LogisticsConnectorPlugin.Extensions;
using System;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Helpers
{
    public class DeliveryCommentBuilder
    {
        private const string OneSyncTag = "3pl";
        private const int CommentMaxLength = 500;

        public static string AddOrReplaceInfo(string comment, string _3plInfo)
        {
            var editComment = "";

            if (comment != null && comment.StartsWith(OneSyncTag))
            {
                // The tagged block and the rest of the comment are split by the "\n\n" that
                // BuildComment writes, so index + 2 skips both newlines. Math.Min keeps Substring
                // in range when the newline is the last character. When there is no newline the
                // whole comment is the old tag line, and editComment stays empty.
                var index = comment.IndexOf('\n');
                if (index != -1)
                    editComment = comment.Substring(Math.Min(index + 2, comment.Length));
            }
            else
                editComment = comment;

            var builtComment = BuildComment(editComment, _3plInfo);

            if (builtComment == null || builtComment.Length <= CommentMaxLength)
                return builtComment;

            // The cut keeps the first 500 characters, so the tag line survives and the tail of the
            // user's text is lost.
            return builtComment.Substring(0, CommentMaxLength);
        }

        /// <summary>
        /// The reverse of AddOrReplaceInfo: drops the tagged part when its line is "3pl: _3plInfo",
        /// or whatever it holds when _3plInfo is null. Other comments come back unchanged.
        /// </summary>
        public static string RemoveInfo(string comment, string _3plInfo)
        {
            if (comment == null || !comment.StartsWith(OneSyncTag))
                return comment;

            var index = comment.IndexOf('\n');
            var tagLine = index == -1 ? comment : comment.Substring(0, index);
            if (_3plInfo != null && tagLine != $"{OneSyncTag}: {_3plInfo}")
                return comment;

            // A comment that is only the tag line becomes an empty string.
            return index == -1 ? "" : comment.Substring(Math.Min(index + 2, comment.Length));
        }

        private static string BuildComment(string originalComment, string _3plInfo)
        {
            // With empty info the old block is still dropped, so AddOrReplaceInfo with empty info
            // removes the tag.
            if (_3plInfo.IsNullOrEmpty())
                return originalComment;

            return originalComment.IsNullOrEmpty() ?
                $"{OneSyncTag}: {_3plInfo}" :
                $"{OneSyncTag}: {_3plInfo}\n\n{originalComment}";
        }
    }
}
