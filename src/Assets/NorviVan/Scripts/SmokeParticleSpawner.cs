/*
 * Spawns a random smoke prefab through the pool every spawnInterval seconds, at a random
 * horizontal offset within spawnRadiusX.
 */
using UnityEngine;

public class SmokeParticleSpawner : MonoBehaviour
{
    public GameObject[] possibleSmokeParticles;
    public float spawnInterval = 0.1f;
    public float spawnRadiusX = 0.5f;
    float lastSpawnTime;

    void Awake()
    {
        // The first spawn comes after 25–100% of the interval, so spawners enabled together do not
        // fire in step.
        lastSpawnTime = Random.Range(spawnInterval * 0.25f, spawnInterval);
    }

    // Update is called once per frame
    void Update()
    {
        // Countdown timer: once it drops below zero, it is reset to the full interval and one
        // particle is spawned.
        if (lastSpawnTime < 0)
        {
            lastSpawnTime = spawnInterval;
            SpawnSmokeParticle();
        }
        lastSpawnTime -= Time.deltaTime;
    }

    void SpawnSmokeParticle()
    {
        Vector3 position = transform.position + new Vector3(Random.Range(-spawnRadiusX, spawnRadiusX), 0, 0);
        IxnenexPoolManager.Create(Util.RandomElement(possibleSmokeParticles, null), position, Quaternion.identity);
    }
}
