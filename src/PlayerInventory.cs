using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The player's stack of carried blocks, bottom first, and the money earned at delivery zones.
/// OnInventoryChanged is raised whenever a block is added or removed.
/// </summary>
public class PlayerInventory : MonoBehaviour
{
    [Header("Stack")]
    public int capacity = 5;
    public float blockHeight = 0.3f;

    [Header("Money")]
    public int money = 0;

    public event System.Action OnInventoryChanged;

    private List<Block> carriedBlocks = new List<Block>();

    public int CarriedCount => carriedBlocks.Count;
    public bool CanCarryMore => carriedBlocks.Count < capacity;

    public void AddBlock(Block block)
    {
        carriedBlocks.Add(block);
        OnInventoryChanged?.Invoke();
    }

    public void RemoveBlock(Block block)
    {
        if (carriedBlocks.Remove(block))
            OnInventoryChanged?.Invoke();
    }

    // Копия списка, снизу вверх
    public List<Block> GetCarriedBlocks()
    {
        return new List<Block>(carriedBlocks);
    }

    public void AddMoney(int amount)
    {
        money += amount;
    }
}
