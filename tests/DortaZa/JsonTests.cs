using System;
using DortaZa;
using Xunit;

namespace DortaZaTests
{
    // D6: JSON helpers over the JsonValue types.
    public class JsonTests
    {
        const string Text = "{\"n\":2.75,\"s\":\"x\",\"b\":true,\"z\":null,\"a\":[1,\"y\"],\"o\":{\"k\":\"v\"}}";

        [Fact]
        public void ParsedValuesAreReadByNameAndTypeAndSetValuesStringifyInOrder()
        {
            var v = JsonValue.Parse(Text);
            // AsInteger truncates: 2.75 gives 2, not 3.
            Assert.Equal((2.75, 2, "x", true), (v.Get("n").AsNumber(), v.Get("n").AsInteger(), v.Get("s").AsString(), v.Get("b").AsBool()));
            // A JSON null is a value, unlike a missing name, which gives C# null.
            Assert.True(v.Get("z").IsNull() && v.Get("z") != null);
            Assert.Null(v.Get("missing"));
            // Asking for the wrong type gives null rather than throwing.
            Assert.Null(v.Get("s").AsNumber());
            Assert.Null(v.Get("s").Get("k"));
            Assert.Equal(2, v.Get("a").AsArray().Count);
            Assert.Equal("v", v.Get("o").Get("k").AsString());
            // Set on an existing name keeps its place; new names are appended in order, and a null
            // string writes JSON null.
            var o = v.AsObject().Set("s", "w").Set("i", 3).Set("t", false).Set("n", (string)null);
            o.Get("a").AsArray().Append(JsonValue.CreateNumberValue(0.5));
            Assert.Equal("{\"n\":null,\"s\":\"w\",\"b\":true,\"z\":null,\"a\":[1,\"y\",0.5],\"o\":{\"k\":\"v\"},\"i\":3,\"t\":false}", o.Stringify());
            // Parsing the output and writing it again gives the same text.
            Assert.Equal(o.Stringify(), JsonValue.Parse(o.Stringify()).Stringify());
        }

        [Theory]
        [InlineData("true", true, true)]
        [InlineData("2.5", true, 2.5)]
        [InlineData("\"s\"", true, "s")]
        [InlineData("null", true, null)]
        [InlineData("[1]", false, null)]
        [InlineData("{}", false, null)]
        public void TryConvertGivesScalarsAndRefusesArraysAndObjects(string json, bool converted, object expected)
        {
            Assert.Equal(converted, JsonValue.Parse(json).TryConvert(out object value));
            Assert.Equal(expected, value);
        }

        [Theory]
        [InlineData(null, "null")]
        [InlineData('c', "\"c\"")]
        [InlineData(true, "true")]
        [InlineData(2.5f, "2.5")]
        [InlineData(9007199254740992L, "9007199254740992")]
        public void TrySetWritesEachHandledTypeAsItsJsonValue(object value, string expected)
        {
            var o = new JsonObject();
            Assert.True(o.TrySet("v", value));
            Assert.Equal("{\"v\":" + expected + "}", o.Stringify());
        }

        [Fact]
        public void TrySetWritesDatesAsIsoTextRefusesOtherTypesAndALongADoubleWouldRound()
        {
            var o = new JsonObject();
            Assert.True(o.TrySet("d", new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc)));
            Assert.True(o.TrySet("e", new DateTimeOffset(2020, 1, 2, 3, 4, 5, TimeSpan.FromHours(2))));
            Assert.False(o.TrySet("g", Guid.Empty));
            // Called on a null object, TrySet gives false.
            Assert.False(((JsonObject)null).TrySet("x", 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => o.TrySet("l", 9007199254740993L));
            Assert.Throws<ArgumentOutOfRangeException>(() => o.TrySet("u", ulong.MaxValue));
            // The DateTimeOffset is written as its local time without the offset, the DateTime
            // with its Z.
            Assert.Equal("{\"d\":\"2020-01-02T03:04:05.0000000Z\",\"e\":\"2020-01-02T03:04:05.0000000\"}", o.Stringify());
        }
    }
}
