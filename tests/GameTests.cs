/*
 * Drives the Game scene through simulated time and checks block stocks, the collection, delivery
 * and construction zones, scattered blocks, the follow camera, the dialog and the menu. Each test
 * instance registers the scenes, loads Game and reads the player's inventory, then places the
 * player with At and advances time with Frames. All tests read shared static state through Scenes
 * and Block.AllBlocks, so test parallelization is turned off for the assembly.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The stand-in keeps its world in static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test loads the example's own Game scene and runs it with the stand-in's player loop.
public class GameTests
{
    /// <summary>
    /// Read again for every test, because xUnit builds a new instance per test and the constructor
    /// reloads the scene.
    /// </summary>
    private readonly PlayerInventory inventory;

    public GameTests()
    {
        Scenes.Register();
        SceneManager.LoadScene("Game");
        // The player is looked up only after LoadScene, so the inventory belongs to the freshly
        // loaded scene.
        inventory = Scenes.player.GetComponent<PlayerInventory>();
    }

    /// <summary>
    /// Moves the player at ground height, then lets the given seconds of frames run so that zones
    /// react to the new position.
    /// </summary>
    private static void At(float x, float z, float seconds)
    {
        Scenes.player.transform.position = new Vector3(x, 0, z);
        Scenes.Frames(seconds);
    }

    /// <summary>
    /// Takes a snapshot array, so later state changes do not alter a result that has already been
    /// read.
    /// </summary>
    private static Block[] InStock(ResourceType type) =>
        Block.AllBlocks.Where(b => b.resourceType == type && b.currentState == Block.BlockState.InStock).ToArray();

    // Fills the stocks, then stands in the Wood zone until the stack is full.
    private void CollectWood()
    {
        // Three seconds let the stocks fill; three more seconds in the Wood zone fill the default
        // capacity of five.
        Scenes.Frames(3);
        At(-8.5f, 8, 3);
        Assert.Equal(5, inventory.CarriedCount);
    }

    /// <summary>
    /// Compares with a 0.01 distance tolerance, because camera positions come from float
    /// arithmetic.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f, $"{actual} is not {expected}");

    [Fact]
    public void SpawnerFillsFreeSlotsOnePerIntervalUntilFull()
    {
        // After 0.1 s only one wood block exists; after four more seconds all six slots hold one.
        Scenes.Frames(0.1f);
        Assert.Single(InStock(ResourceType.Wood));
        Scenes.Frames(4);
        var wood = InStock(ResourceType.Wood);
        Assert.Equal(6, Block.AllBlocks.Count(b => b.resourceType == ResourceType.Wood));
        // Six distinct position strings show that each block sits in its own slot.
        Assert.Equal(6, wood.Select(b => b.transform.position.ToString()).Distinct().Count());

        // Destroying a stocked block frees its slot, and the spawner fills it again within one
        // second.
        Object.Destroy(wood[0].gameObject);
        Scenes.Frames(1);
        Assert.Equal(6, InStock(ResourceType.Wood).Length);
    }

    [Fact]
    public void CollectionZonePullsItsOwnTypeNearestFirstOntoTheStack()
    {
        Scenes.Frames(3);
        // A stone block placed nearer than any wood block shows that the zone ignores other types.
        InStock(ResourceType.Stone)[0].transform.position = new Vector3(-8.5f, 0, 8.5f); // nearer, of another type
        // The nearest wood block is chosen before the player arrives, by distance from the spot
        // where the player will stand.
        var nearest = InStock(ResourceType.Wood).OrderBy(b => Vector3.Distance(b.transform.position, new Vector3(-8.5f, 0, 8))).First();
        At(-8.5f, 8, 0.02f);
        Assert.Equal(Block.BlockState.MovingToPlayer, nearest.currentState);

        Scenes.Frames(3);
        var carried = inventory.GetCarriedBlocks();
        Assert.Equal(5, carried.Count);
        Assert.Equal(nearest, carried[0]);
        for (int i = 0; i < carried.Count; i++)
        {
            Assert.Equal(ResourceType.Wood, carried[i].resourceType);
            Assert.Equal(Scenes.player.transform, carried[i].transform.parent);
            // Stack heights rise by blockHeight from 0.5: the third block (i = 2) sits at 0.5 + 2
            // × blockHeight, checked to three decimals.
            Assert.Equal(0.5f + i * inventory.blockHeight, carried[i].transform.localPosition.y, 3);
        }
        // Both stocks are back at six blocks, although five wood blocks were taken.
        Assert.Equal(6, InStock(ResourceType.Wood).Length);
        Assert.Equal(6, InStock(ResourceType.Stone).Length);

        // Room on the stack restarts the attraction at once.
        inventory.RemoveBlock(carried[4]);
        // No frame runs between the removal and this check, so the attraction restarts within
        // RemoveBlock.
        Assert.Contains(Block.AllBlocks, b => b.currentState == Block.BlockState.MovingToPlayer);
    }

    [Fact]
    public void BlocksInFlightGoBackToStockWhenTheStackFillsOrThePlayerLeaves()
    {
        Scenes.Frames(3);
        // Removing the spawner stops any refill, so stock counts show only blocks that came back.
        Object.Destroy(Scenes.stocks[ResourceType.Wood].GetComponent<BlockSpawner>());
        // A capacity of one makes a second block that is already in flight find a full stack.
        inventory.capacity = 1;
        At(-11.9f, 7.8f, 0.02f);
        var first = Block.AllBlocks.Single(b => b.currentState == Block.BlockState.MovingToPlayer);
        // About 0.22 s later a second block starts toward the player while the first is still
        // flying.
        Scenes.Frames(0.22f);
        var late = Block.AllBlocks.Single(b => b.currentState == Block.BlockState.MovingToPlayer && b != first);
        Scenes.Frames(2);
        Assert.Equal(Block.BlockState.Carried, first.currentState);
        // The late block arrives at a full stack and goes back to stock instead of being carried.
        Assert.Equal(Block.BlockState.InStock, late.currentState);
        Assert.Equal(1, inventory.CarriedCount);

        At(0, 0, 0.02f);
        inventory.capacity = 5;
        At(-11.9f, 7.8f, 0.02f);
        var flying = Block.AllBlocks.Single(b => b.currentState == Block.BlockState.MovingToPlayer);
        // Leaving the zone mid-flight sends the flying block back to stock.
        At(0, 0, 0.02f);
        Assert.Equal(Block.BlockState.InStock, flying.currentState);
        // Six spawned minus the one carried leaves five, with no spawner left to refill.
        Assert.Equal(5, InStock(ResourceType.Wood).Length);
    }

    [Fact]
    public void DeliveryZoneSellsOneBlockPerIntervalForItsPrice()
    {
        CollectWood();
        // Within 0.04 s the first sale of 10 has already happened; after 0.52 s more there is a
        // second, and two more seconds sell all five for 50.
        At(10, -10, 0.04f);
        Assert.Equal(10, inventory.money);
        Assert.Equal("10", Scenes.coinText.text);
        Scenes.Frames(0.52f);
        Assert.Equal(20, inventory.money);
        Scenes.Frames(2);
        Assert.Equal(50, inventory.money);
        Assert.Equal("50", Scenes.coinText.text);
        Assert.Equal(0, inventory.CarriedCount);
        // The world again holds six wood blocks once the stack is sold.
        Assert.Equal(6, Block.AllBlocks.Count(b => b.resourceType == ResourceType.Wood));
    }

    [Fact]
    public void DeliveryZoneLeavesTypesThatItDoesNotAcceptOnTheStack()
    {
        // The zone is built inactive, and its collider and prices are in place before
        // SetActive(true) turns it on.
        var zone = new GameObject("StoneOnly");
        zone.SetActive(false);
        zone.transform.position = new Vector3(0, 0, -20);
        var box = zone.AddComponent<BoxCollider>();
        box.isTrigger = true;
        var delivery = zone.AddComponent<DeliveryZone>();
        // Wood is listed but with accept set to false, so the zone must leave it on the stack.
        delivery.prices.Add(new ResourcePrice { type = ResourceType.Wood, value = 10, accept = false });
        delivery.prices.Add(new ResourcePrice { type = ResourceType.Stone, value = 15 });
        zone.SetActive(true);

        Scenes.Frames(3);
        // Two stone blocks are collected first, then three wood blocks fill the stack to five.
        inventory.capacity = 2;
        At(11.5f, 8, 3);
        inventory.capacity = 5;
        At(-8.5f, 8, 3);
        At(0, -20, 3);
        // Only the two stone blocks sell: 2 × 15 = 30, and the three wood blocks stay.
        Assert.Equal(30, inventory.money);
        Assert.Equal(3, inventory.CarriedCount);
        Assert.All(inventory.GetCarriedBlocks(), b => Assert.Equal(ResourceType.Wood, b.resourceType));
    }

    [Fact]
    public void ConstructionSiteTakesWhatItNeedsAndStandsTheBuilding()
    {
        CollectWood();
        At(-10, -10, 3);
        // The site takes the three wood blocks it needs out of five, leaving two on the stack.
        Assert.Equal("Wood: 3/3\nStone: 0/2\n", Scenes.statusText.text);
        Assert.Equal(2, inventory.CarriedCount);

        // With two wood blocks carried, the stone zone adds three stone; the site then takes two,
        // leaving two wood and one stone.
        At(11.5f, 8, 3);
        At(-10, -10, 3);
        Assert.True(Scenes.building.activeSelf);
        Assert.Equal("Построено!", Scenes.statusText.text);
        var left = inventory.GetCarriedBlocks();
        Assert.Equal(2, left.Count(b => b.resourceType == ResourceType.Wood));
        Assert.Equal(1, left.Count(b => b.resourceType == ResourceType.Stone));
    }

    [Fact]
    public void ScatteredBlockFliesAndIsDestroyedAfterItsLifetime()
    {
        CollectWood();
        var block = inventory.GetCarriedBlocks().Last();
        inventory.RemoveBlock(block);
        // A velocity of 10 along x moves the block about 5 units in 0.5 s, checked to one decimal.
        block.Scatter(new Vector3(10, 0, 0));
        float x = block.transform.position.x;
        Scenes.Frames(0.5f);
        Assert.NotNull(block.GetComponent<Rigidbody>());
        Assert.Equal(x + 5, block.transform.position.x, 1);
        Scenes.Frames(block.scatterLifeTime);
        // The Unity equality check reports the block as destroyed once its lifetime has passed.
        Assert.True(block == null);
    }

    [Fact]
    public void ScatteredBlockIsPickedUpOrReturnedToAFreeSlotOrDestroyed()
    {
        CollectWood();
        // Standing at the origin keeps every zone from reacting to the stack.
        At(0, 0, 0.02f);
        var blocks = inventory.GetCarriedBlocks();
        // The top three blocks (indices 2 to 4) leave the stack and are scattered upward.
        foreach (var b in blocks.Skip(2))
        {
            inventory.RemoveBlock(b);
            b.Scatter(Vector3.up);
        }
        // Picking one back up puts it at stack index 2, directly above the two blocks that remain.
        blocks[4].PickUp(Scenes.player.transform);
        Assert.Equal(Block.BlockState.Carried, blocks[4].currentState);
        Assert.Equal(3, inventory.CarriedCount);
        Assert.Equal(0.5f + 2 * inventory.blockHeight, blocks[4].transform.localPosition.y, 3);

        var leaving = InStock(ResourceType.Wood)[0];
        var slot = leaving.transform.position;
        // Sending a stocked block toward the player frees exactly one slot before either return is
        // made.
        leaving.StartMovingToPlayer(Scenes.player.transform);
        blocks[3].ReturnToStock();
        blocks[2].ReturnToStock();
        Scenes.Frames(0.02f);
        Assert.Equal(Block.BlockState.InStock, blocks[3].currentState);
        Assert.Equal(slot.ToString(), blocks[3].transform.position.ToString());
        Assert.Null(blocks[3].GetComponent<Rigidbody>());
        // The first return takes the freed slot, loses its Rigidbody and stands at that exact
        // position; the second finds no free slot and is destroyed.
        Assert.True(blocks[2] == null);
    }

    [Fact]
    public void CameraFollowsLooksAtThePlayerAndStopsShortOfTheWall()
    {
        At(5, 0, 1);
        // The camera keeps an offset of (0, 5, -5) from the player and looks along that offset
        // reversed.
        Near(new Vector3(5, 5, -5), Scenes.camera.transform.position);
        Near(new Vector3(0, -1, 1).normalized, Scenes.camera.transform.forward);

        // The wall comes between the player and the camera: it stops short of it, still at the player.
        Scenes.Walk(25, 0);
        // A wall in between pulls the camera in along the same direction to about (1.63, -1.63)
        // from the player.
        Near(new Vector3(25, 1.63f, -1.63f), Scenes.camera.transform.position);
    }

    [Fact]
    public void CameraZoomsWithinItsLimitsAndPansWithinReach()
    {
        // Three seconds of scrolling each way reach the zoom limits of (0, 28, -25) and (0, 9,
        // -9).
        Input.SetAxis("Mouse ScrollWheel", -1);
        Scenes.Frames(3);
        Near(new Vector3(0, 28, -25), Scenes.camera.transform.position);
        Input.SetAxis("Mouse ScrollWheel", 1);
        Scenes.Frames(3);
        Near(new Vector3(0, 9, -9), Scenes.camera.transform.position);

        // Fifty frames of right-drag at 100 move the camera only three units, the pan limit.
        for (int i = 0; i < 50; i++)
        {
            Input.SetMouseButton(1, true);
            Input.SetAxis("Mouse X", 100);
            PlayerLoop.RunFrame(Scenes.Dt);
        }
        Near(new Vector3(3, 9, -9), Scenes.camera.transform.position);
        Input.SetMouseButton(1, false);
        Scenes.Frames(3);
        // Once the button is released, the camera returns to its unpanned position within three
        // seconds.
        Near(new Vector3(0, 9, -9), Scenes.camera.transform.position);
    }

    [Fact]
    public void DialogOpensOnEInRangeAndClosesOnLeaving()
    {
        // Within range, the prompt and cloud appear but the window stays closed until E is
        // pressed.
        At(0, 20, 0.02f);
        Assert.True(Scenes.dialog.activeSelf && Scenes.cloud.activeSelf);
        Assert.False(Scenes.window.activeSelf);
        Input.PressKey(KeyCode.E);
        Scenes.Frames(0.02f);
        Assert.True(Scenes.window.activeSelf);
        Assert.False(Scenes.dialog.activeSelf || Scenes.cloud.activeSelf);

        At(0, 0, 0.02f);
        // Pressing E out of range opens nothing, and everything opened before is closed.
        Input.PressKey(KeyCode.E);
        Scenes.Frames(0.02f);
        Assert.False(Scenes.window.activeSelf || Scenes.dialog.activeSelf || Scenes.cloud.activeSelf);
    }

    [Fact]
    public void MenuStartsTheGameRefusesAnUnknownSceneAndQuits()
    {
        // StartGame loads the Game scene; an unknown scene name leaves the Menu active and the
        // menu object alive.
        SceneManager.LoadScene("Menu");
        Scenes.menu.StartGame();
        Assert.Equal("Game", SceneManager.activeScene);

        SceneManager.LoadScene("Menu");
        Scenes.menu.scene = "Nowhere";
        Scenes.menu.StartGame();
        Assert.Equal("Menu", SceneManager.activeScene);
        Assert.True(Scenes.menu != null);
        Scenes.menu.ExitGame();
        // ExitGame only records a quit request, so the test can read it afterwards.
        Assert.True(Application.quitRequested);
    }
}
