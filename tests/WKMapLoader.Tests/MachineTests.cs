using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace WKMapLoader.Tests;

public class MachineTests
{
    // A floor, the spawn, and a start trigger 3 ahead of it placing a machine with the given tags.
    static string Run(string placed, params string[] lines)
    {
        var g = new GameRun();
        g.Map("shop", new Node("solid", At: new[] { 0f, -0.5f, 0f }, Size: new[] { 20f, 1f, 20f }),
            new Node("spawn", At: new[] { 0f, 0f, 0f }), new Node("start; placeprefab " + placed, At: new[] { 0f, 0f, 3f }));
        return g.Type(new[] { "loadmap shop", "@wait 1" }.Concat(lines).ToArray());
    }

    [Fact]
    public void ItemstockFillsThePlacedVendingMachine()
    {
        var output = Run("vending; itemstock Rope: 5, Flare x2, Ropy, none", "@use aim 1", "@use aim 2", "@use buy 4");

        Assert.Contains("itemstock: no item called 'Ropy'.", output);
        Assert.Contains("[Host] prop_vendingmachine_1: card reader on, shows 'VEND', 'Rope'\n"
            + "[Host] button 1: Item_Rope, price 5, available\n"
            + "[Host] button 2: Flare, price 4, available\n"
            + "[Host] button 3: Flare, price 4, available\n"
            + "[Host] button 4: none, price 0, available\n", output);
        // Aimed at a card the machine sells anyway, no name shows; the empty button can't be bought.
        Assert.Contains("shows 'VEND'\n[Host] button 1: Item_Rope", output);
        Assert.Contains("[Host] got nothing\n", output);
        Assert.EndsWith("[Host] button 4: none, price 0, available\n", output);
    }

    [Fact]
    public void PerkstockFillsThePlacedComputerAPageAtATime()
    {
        var output = Run("upgradeconsole_main; perkstock High Flow, Iron Grip, Quick Hands, Second Wind", "@use", "@use refresh", "@use refresh");

        var pages = Regex.Matches(output, @"perk cards: (.*)\n").Select(m => m.Groups[1].Value).ToList();
        Assert.Equal("High Flow, Iron Grip, Quick Hands", pages[0]);
        Assert.StartsWith("Second Wind, ", pages[1]);
        Assert.Equal(3, pages[2].Split(", ").Length);
    }

    [Fact]
    public void CardreaderOffRemovesTheReaderFromTheCopy()
    {
        Assert.Contains("[Host] prop_vendingmachine_1: card reader gone", Run("vending; cardreader off", "@use"));
    }

    [Fact]
    public void APlacedPieceBringsItsLinkedPartsOnce()
    {
        // The door links to the light on its frame before the frame: the frame is brought whole.
        Assert.Contains("placeprefab: silo_door_1 at (0.00, 1.50, 3.00), with 1 linked part(s) from its level", Run("silo_door"));
    }

    [Fact]
    public void NamesRepeatCountsHeldToOneToTwenty()
    {
        var names = Stock.Names(new[] { "itemstock Pipe x3, Boxx3, Flare x0", "perkstock Grip", "itemstock 'Rope x50'" }, "itemstock");

        Assert.Equal(new[] { "Pipe", "Pipe", "Pipe", "Boxx3", "Flare" }.Concat(Enumerable.Repeat("Rope", 20)), names);
    }

    [Fact]
    public void APriceIsTheNumberAfterTheLastColonAndNeverBelowZero()
    {
        var output = Run("vending; itemstock Rope: 5, Rope: -2, Rope: x, Rope, Flare", "@use");

        Assert.Contains("itemstock: no item called 'Rope: x'.", output);
        // Without a price, the price this machine already asks for the item.
        Assert.Contains("[Host] button 1: Item_Rope, price 5, available\n"
            + "[Host] button 2: Item_Rope, price 0, available\n"
            + "[Host] button 3: Item_Rope, price 5, available\n"
            + "[Host] button 4: Flare, price 4, available\n", output);
    }

    [Theory]
    [InlineData("none x3, Rope", "free", "Item_Rope", 3)]
    [InlineData("none x4", "free", "nothing", 4)]
    [InlineData("none, Rope", "buy 1", "nothing", 4)]
    public void EmptyButtonsAreNeverSoldNorGivenFree(string stock, string act, string got, int available)
    {
        var output = Run("vending; itemstock " + stock, "@use " + act);

        Assert.Contains("[Host] got " + got + "\n", output);
        Assert.Equal(available, Regex.Matches(output, ", available\n").Count);
    }
}
