/*
 * While a Player-tagged collider is inside this trigger, a coroutine sends one stocked block of
 * the zone's type toward the player every 0.2 s, as long as the inventory has room. It always
 * picks the nearest block from Block.AllBlocks. The zone subscribes to inventory changes so it can
 * restart the loop. On exit it stops the loop and sends blocks still in flight back to stock.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CollectionZone : MonoBehaviour
{
    public ResourceType resourceType;
    private Transform player;
    private Coroutine attractCoroutine;
    private PlayerInventory currentPlayerInventory;

    void OnTriggerEnter(Collider other)
    {
        if (!other.CompareTag("Player")) return;

        player = other.transform;
        currentPlayerInventory = player.GetComponent<PlayerInventory>();

        // подписываемся на изменение инвентаря
        if (currentPlayerInventory != null)
            currentPlayerInventory.OnInventoryChanged += OnInventoryChanged;

        // Restarts the loop instead of running a second one alongside it.
        if (attractCoroutine != null) StopCoroutine(attractCoroutine);
        attractCoroutine = StartCoroutine(AttractBlocks());
    }

    void OnTriggerExit(Collider other)
    {
        if (!other.CompareTag("Player")) return;

        // отписываемся
        if (currentPlayerInventory != null)
            currentPlayerInventory.OnInventoryChanged -= OnInventoryChanged;

        if (attractCoroutine != null)
        {
            StopCoroutine(attractCoroutine);
            attractCoroutine = null;
        }

        // Возвращаем блоки, которые не успели привязаться
        foreach (var block in attractingBlocks)
        {
            // Blocks already Carried stay with the player; only those still flying are returned.
            if (block != null && block.currentState == Block.BlockState.MovingToPlayer)
                block.ReturnToStock();
        }

        attractingBlocks.Clear();
        player = null;
    }

    private void OnInventoryChanged()
    {
        // Если корутина остановлена из-за заполнения, а игрок вышел – не перезапускаем
        if (attractCoroutine != null && currentPlayerInventory != null && currentPlayerInventory.CanCarryMore)
        {
            // перезапускаем, но только если игрок всё ещё внутри
            if (attractCoroutine != null) StopCoroutine(attractCoroutine);
            attractCoroutine = StartCoroutine(AttractBlocks());
        }
    }

    private List<Block> attractingBlocks = new List<Block>();

    IEnumerator AttractBlocks()
    {
        while (player != null)
        {
            // At most one block is launched per tick, so 10 blocks take about 2 s to all start
            // moving.
            if (player.GetComponent<PlayerInventory>().CanCarryMore)
            {
                Block block = FindNearestFreeBlock();
                if (block != null)
                {
                    block.StartMovingToPlayer(player);
                    attractingBlocks.Add(block);
                }
            }
            // Очищаем список от блоков, которые уже начали лететь или стали ненужными
            attractingBlocks.RemoveAll(b => b == null || b.currentState != Block.BlockState.MovingToPlayer);
            yield return new WaitForSeconds(0.2f);
        }
    }

    Block FindNearestFreeBlock()
    {
        Block nearest = null;
        float minDist = float.MaxValue;
        foreach (Block block in Block.AllBlocks)
        {
            if (block.resourceType == resourceType && block.currentState == Block.BlockState.InStock)
            {
                float dist = Vector3.Distance(block.transform.position, player.position);
                // The strict comparison keeps the first block found when two are at equal
                // distance.
                if (dist < minDist)
                {
                    minDist = dist;
                    nearest = block;
                }
            }
        }
        // Null when no stocked block of this type exists.
        return nearest;
    }
}
