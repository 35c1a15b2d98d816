/*
 * Checks that a class deriving from JsonObject of itself gets typed FromJson, ListFromJson and
 * ToJson through Newtonsoft.Json, using its JsonProperty names.
 */
using System.Collections.Generic;
using ElsaRix.JSON;
using Newtonsoft.Json;
using Xunit;

namespace ElsaRix.Tests
{
    /// <summary>
    /// Passing its own type as the generic argument makes FromJson and ListFromJson return
    /// TokenReply instead of a base type.
    /// </summary>
    public class TokenReply : JsonObject<TokenReply>
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }
    }

    public class JsonObjectTests
    {
        [Fact]
        public void ReadsAndWritesTheDerivedType()
        {
            TokenReply reply = TokenReply.FromJson("{\"access_token\":\"abc\",\"expires_in\":3599}");
            Assert.Equal("abc", reply.AccessToken);
            // Plain ToJson writes compact JSON in property order, while the Indented overload adds
            // line breaks.
            Assert.Equal("{\"access_token\":\"abc\",\"expires_in\":3599}", reply.ToJson());
            Assert.Contains("\n", reply.ToJson(Formatting.Indented));

            List<TokenReply> list = TokenReply.ListFromJson("[{\"expires_in\":1},{\"expires_in\":2}]");
            Assert.Equal(new[] { 1, 2 }, list.ConvertAll(r => r.ExpiresIn));
        }
    }
}
