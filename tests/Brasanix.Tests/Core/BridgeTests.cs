/*
 * Checks the cross-module bridge through its static calls: handlers offered under an id answer to
 * Has, Ask and Call whatever the case of the id, a later offer replaces an earlier one, and a
 * missing or throwing handler yields null instead of an error. Each test uses its own test.core id
 * because the registry is global and outlives the test.
 */
using Brasanix.Core;

namespace Brasanix.Tests.Core;

/// <summary>Мост между модулями: глобальное состояние, поэтому в коллекции "global".</summary>
[Collection("global")]
public class BridgeTests
{
    [Fact]
    public void Offered_handler_answers_under_any_case_of_its_id()
    {
        object seenDoc = null; string seenArg = null;
        BrasanixBridge.Offer("test.core.Echo", (doc, arg) => { seenDoc = doc; seenArg = arg; return "ответ:" + arg; });

        Assert.True(BrasanixBridge.Has("TEST.CORE.ECHO"));
        Assert.Equal("ответ:Ширина", BrasanixBridge.Ask("test.core.echo", "doc", "Ширина"));
        Assert.Equal("doc", seenDoc);

        // null-аргумент доходит до обработчика пустой строкой.
        Assert.Equal("ответ:", BrasanixBridge.Ask("Test.Core.Echo", null, null));
        Assert.Equal(string.Empty, seenArg);
    }

    [Fact]
    public void Later_offer_replaces_and_action_handler_runs_without_result()
    {
        int calls = 0;
        BrasanixBridge.Offer("test.core.replace", (_, _) => "первый");
        // The cast picks the overload for a handler with no result; Ask then returns null yet
        // still runs the handler, so after Ask and Call the count is 2.
        BrasanixBridge.Offer("test.core.replace", (System.Action<object, string>)((_, _) => calls++));

        Assert.Null(BrasanixBridge.Ask("test.core.replace", null, "x"));
        BrasanixBridge.Call("test.core.replace", null, "x");
        Assert.Equal(2, calls);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("test.core.nobody")]
    public void Unknown_or_blank_id_has_no_handler(string id)
    {
        Assert.False(BrasanixBridge.Has(id));
        Assert.Null(BrasanixBridge.Ask(id, null, "x"));
    }

    [Fact]
    public void Throwing_handler_gives_null_instead_of_exception()
    {
        BrasanixBridge.Offer("test.core.throws", (_, _) => throw new System.InvalidOperationException("сбой"));

        Assert.True(BrasanixBridge.Has("test.core.throws"));
        Assert.Null(BrasanixBridge.Ask("test.core.throws", null, "x"));
        BrasanixBridge.Call("test.core.throws", null, "x");
    }
}
