/*
 * Each Block is one resource item that moves through a small state machine. It starts InStock in a
 * StockManager slot, becomes MovingToPlayer when attracted, then Carried on the player's stack.
 * From there it is either Delivering, flying to a target and then destroyed, or Scattered as a
 * physics object that destroys itself after a delay. Every live block is listed in the static
 * AllBlocks, so zones can search it. The block owns its stock slot only while stockIndex is not
 * -1, and it releases that slot when it leaves the stock or is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

public class Block : MonoBehaviour
{
    /// <summary>
    /// Holds every Block between its Awake and its OnDestroy; CollectionZone scans this list to
    /// find blocks.
    /// </summary>
    public static List<Block> AllBlocks = new List<Block>();

    private void Awake()
    {
        AllBlocks.Add(this);
        blockCollider = GetComponent<Collider>();
    }

    private void OnDestroy()
    {
        AllBlocks.Remove(this);
        // Releases the slot only if this block still owns it. StartMovingToPlayer sets the index
        // to -1 after freeing, so the same slot is never freed twice.
        if (stockIndex != -1 && myStockManager != null)
        {
            myStockManager.FreeSlot(stockIndex);
        }
    }

    public enum BlockState
    {
        InStock,
        MovingToPlayer,
        Carried,
        Delivering,
        Scattered
    }

    [Header("Movement")]
    public float attractSpeed = 5f;
    public float deliverSpeed = 8f;
    /// <summary>
    /// -1 means the block holds no stock slot.
    /// </summary>
    private int stockIndex = -1;

    [Header("Scatter Settings")]
    public float scatterLifeTime = 5f;

    [Header("Type")]
    public ResourceType resourceType;
    public BlockState currentState = BlockState.InStock;
    private Transform player;
    private Transform destination;
    private StockManager myStockManager;
    private Coroutine lifeTimer;
    private Collider blockCollider;

    /// <summary>
    /// BlockSpawner calls this right after Instantiate, with a slot index and position it got from
    /// TryGetFreeSlot.
    /// </summary>
    public void Init(StockManager stockManager, int index, Vector3 position, ResourceType type)
    {
        myStockManager = stockManager;
        resourceType = type;
        stockIndex = index;
        transform.position = position;
        currentState = BlockState.InStock;
    }

    void Update()
    {
        if (currentState == BlockState.MovingToPlayer)
        {
            // If the player has gone, the block tries to go back to a free slot instead of chasing
            // nothing.
            if (player == null)
            {
                ReturnToStock();
                return;
            }
            // Moves attractSpeed units per second, so at 5 units/s and 0.02 s per frame the block
            // travels 0.1 units each frame. Within 1 unit of the player it attaches.
            transform.position = Vector3.MoveTowards(transform.position, player.position, attractSpeed * Time.deltaTime);
            if (Vector3.Distance(transform.position, player.position) < 1f)
                AttachToPlayer();
        }
        else if (currentState == BlockState.Delivering)
        {
            if (destination == null)
            {
                // A block whose destination is gone cannot finish its flight, so it is removed.
                Destroy(gameObject);
                return;
            }
            transform.position = Vector3.MoveTowards(transform.position, destination.position, deliverSpeed * Time.deltaTime);
            // Arriving within 0.5 units of the destination ends the block's life; the delivery was
            // already counted by whoever called Deliver.
            if (Vector3.Distance(transform.position, destination.position) < 0.5f)
                Destroy(gameObject);
        }
        // Scattered, Carried и InStock не двигаются (кроме Carried зафиксированы в точке)
    }

    private void AttachToPlayer()
    {
        if (player == null) return;

        PlayerInventory inventory = player.GetComponent<PlayerInventory>();
        if (inventory == null)
        {
            // The state stays MovingToPlayer, so Update calls this again on every frame while the
            // block is in range.
            return;
        }
        if (!inventory.CanCarryMore)
        {
            // Если нельзя нести, возвращаем блок на склад
            ReturnToStock();
            // A full inventory sends the block back to stock, or destroys it if no slot is free.
            return;
        }
        // Привязываем к транспорту игрока
        transform.SetParent(player);
        // Вычисляем высоту стопки
        int currentCount = inventory.CarriedCount; // текущее количество до добавления
        float height = inventory.blockHeight;
        // The count is read before AddBlock, so the new block goes on top. For example, with 3
        // blocks carried and a blockHeight of 0.2, yOffset is 0.5 + 0.6 = 1.1. It sits 0.5 behind
        // the player on z.
        float yOffset = 0.5f + currentCount * height; // высота относительно игрока
        float zOffset = -0.5f;
        transform.localPosition = new Vector3(0, yOffset, zOffset);
        // The collider is off while the block is carried and turned back on when it is scattered
        // or returned to stock.
        if (blockCollider != null) blockCollider.enabled = false;
        currentState = BlockState.Carried;
        // Добавляем в инвентарь
        inventory.AddBlock(this);
    }

    // Начать движение к игроку (вызывается из CollectionZone)
    public void StartMovingToPlayer(Transform playerTarget)
    {
        // Only stocked blocks can be attracted, so repeated calls from the zone's loop do nothing.
        if (currentState != BlockState.InStock) return;
        // Освобождаем ячейку на складе (чтобы её мог занять другой, но этот блок перестаёт быть её владельцем)
        if (stockIndex != -1 && myStockManager != null)
        {
            // The slot is freed at once, so the spawner can refill it while this block is still
            // flying.
            myStockManager.FreeSlot(stockIndex);
        }
        stockIndex = -1; // блок больше не в ячейке
        player = playerTarget;
        currentState = BlockState.MovingToPlayer;
    }

    // Вернуть блок на склад (если он не успел привязаться)
    public void ReturnToStock()
    {
        if (currentState == BlockState.MovingToPlayer)
        {
            // Попытаться найти свободную ячейку
            if (myStockManager != null && myStockManager.TryGetFreeSlot(out int newIndex, out Vector3 newPosition))
            {
                stockIndex = newIndex;
                transform.position = newPosition;
                currentState = BlockState.InStock;
                player = null;
                if (blockCollider != null) blockCollider.enabled = true;
                // Продолжает стоять
            }
            else
            {
                Destroy(gameObject);
            }
        }
        else if (currentState == BlockState.Scattered)
        {
            // Пытаемся вернуть на склад
            if (myStockManager != null && myStockManager.TryGetFreeSlot(out int newIndex, out Vector3 newPosition))
            {
                stockIndex = newIndex;
                transform.position = newPosition;
                currentState = BlockState.InStock;
                Rigidbody rb = GetComponent<Rigidbody>();
                // The Rigidbody added by Scatter is removed, so the restocked block stays still.
                if (rb != null) Destroy(rb);
                if (blockCollider != null) blockCollider.enabled = true;
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }

    // Метод доставки в зону
    public void Deliver(Transform dest)
    {
        if (currentState == BlockState.Carried)
        {
            // The block is unparented so it flies in world space toward dest.
            transform.SetParent(null);
            destination = dest;
            currentState = BlockState.Delivering;
            // Удаляем из инвентаря игрока
            PlayerInventory inventory = player?.GetComponent<PlayerInventory>();
            if (inventory != null)
                inventory.RemoveBlock(this);
        }
    }

    public void Scatter(Vector3 force)
    {
        if (currentState != BlockState.Carried) return;
        transform.SetParent(null);
        Rigidbody rb = GetComponent<Rigidbody>();
        // Reuses an existing Rigidbody, making it non-kinematic so the impulse takes effect.
        if (rb == null)
            rb = gameObject.AddComponent<Rigidbody>();
        else
            rb.isKinematic = false; // защита на случай, если был kinematic
        rb.AddForce(force, ForceMode.Impulse);
        currentState = BlockState.Scattered;
        if (blockCollider != null) blockCollider.enabled = true;
        // Each scatter gets its full lifetime: one left from an earlier scatter is cancelled.
        CancelInvoke(nameof(DestroySelf));
        // A lifetime of zero or less means a scattered block is never destroyed by the timer.
        if (scatterLifeTime > 0)
            Invoke(nameof(DestroySelf), scatterLifeTime);
    }

    private void DestroySelf()
    {
        // The timer is not cancelled when a block is picked up or restocked, so this check keeps
        // those blocks alive.
        if (currentState == BlockState.Scattered)
            Destroy(gameObject);
    }

    // Метод подбора разбросанного блока
    public void PickUp(Transform player)
    {
        if (currentState != BlockState.Scattered) return;

        // Отключаем физику
        Rigidbody rb = GetComponent<Rigidbody>();
        // Physics is removed before the capacity check, since both outcomes end the block's free
        // movement.
        if (rb != null) Destroy(rb);

        // Привязываем к транспорту игрока
        transform.SetParent(player);

        PlayerInventory inventory = player.GetComponent<PlayerInventory>();
        // If the inventory is missing or full, the scattered block is destroyed rather than left
        // on the ground.
        if (inventory != null && inventory.CanCarryMore)
        {
            // Сохраняем целевого игрока (для корректной работы RemoveBlock при доставке)
            this.player = player;
            // Вычисляем позицию в стопке
            int currentCount = inventory.CarriedCount;
            float height = inventory.blockHeight;
            float yOffset = 0.5f + currentCount * height;
            transform.localPosition = new Vector3(0, yOffset, -0.5f);
            if (blockCollider != null) blockCollider.enabled = false;
            inventory.AddBlock(this);
            currentState = BlockState.Carried;
        }
        else
        {
            Destroy(gameObject);
        }
    }
}
