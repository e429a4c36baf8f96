/*
 * Fills a StockManager with blocks of one resource type, trying once at start and then every
 * spawnInterval seconds, and skipping a tick when no slot is free.
 */
using UnityEngine;

public class BlockSpawner : MonoBehaviour
{
    public StockManager stockManager;
    public ResourceType resourceType;
    public GameObject blockPrefab;
    public float spawnInterval = 1f;

    void Start()
    {
        // The interval is read once here, so changing spawnInterval later has no effect.
        InvokeRepeating("SpawnBlock", 0f, spawnInterval);
    }

    void SpawnBlock()
    {
        if (stockManager == null) return;

        // Проверяем, есть ли хоть одна свободная ячейка
        if (!stockManager.HasFreeSlot()) return;

        if (stockManager.TryGetFreeSlot(out int index, out Vector3 position))
        {
            GameObject obj = Instantiate(blockPrefab, position, Quaternion.identity);
            Block block = obj.GetComponent<Block>();
            // The slot index is passed to the block, so the block frees that slot when it leaves
            // the stock.
            block.Init(stockManager, index, position, resourceType);
        }
    }
}
