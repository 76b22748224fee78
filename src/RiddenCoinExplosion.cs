/*
 * Turns a coin into a small mine that explodes when it lands. It explodes on first contact with an
 * object on layer 0, 8 or 24. It also explodes once it rests against something after the level has
 * run for half a second. Whenever the coin is found to have been shot, only this component is
 * removed and the coin itself stays. The config toggle is read at explosion time, so with it off
 * the component removes itself on the first trigger.
 */
using UnityEngine;

namespace UltraSlop
{
    public class RiddenCoinExplosion : MonoBehaviour
    {
        private bool hasExploded;
        private Rigidbody rb;
        private Coin coin;
        private bool isTouching;

        private void Awake()
        {
            rb = GetComponent<Rigidbody>();
            coin = GetComponent<Coin>();
        }

        private void OnCollisionEnter(Collision collision)
        {
            // Needed because Destroy is deferred to the end of the frame, so collision and Update
            // callbacks can still arrive after Disarm or an explosion in the same frame.
            if (hasExploded) return;

            if (coin != null && (coin.shot || coin.shotByEnemy))
            {
                Disarm();
                return;
            }

            int layer = collision.gameObject.layer;
            if (layer == 8 || layer == 24 || layer == 0)
            {
                TriggerExplosion();
            }
        }

        private void OnCollisionStay(Collision collision)
        {
            // With several contacts, leaving any one of them clears this flag until the next stay
            // callback sets it again.
            isTouching = true;
        }

        private void OnCollisionExit(Collision collision)
        {
            isTouching = false;
        }

        private void Update()
        {
            if (hasExploded) return;

            if (coin != null && (coin.shot || coin.shotByEnemy))
            {
                Disarm();
                return;
            }

            // 0.2 is a squared speed, so the coin counts as resting below about 0.45 units per
            // second; the level-time check keeps coins already lying still at load from going off
            // at once.
            if (rb != null && isTouching && rb.velocity.sqrMagnitude < 0.2f && Time.timeSinceLevelLoad > 0.5f)
            {
                TriggerExplosion();
            }
        }

        public void Disarm()
        {
            hasExploded = true;
            Destroy(this);
        }

        public void TriggerExplosion()
        {
            if (hasExploded) return;

            if (coin != null && (coin.shot || coin.shotByEnemy))
            {
                Disarm();
                return;
            }

            if (PluginConfig.CoinExplosionOnLand == null || PluginConfig.CoinExplosionOnLand.value == false)
            {
                Disarm();
                return;
            }

            hasExploded = true;
            Vector3 pos = transform.position;

            GameObject vanillaExplosion = MonoSingleton<DefaultReferenceManager>.Instance?.explosion;
            if (vanillaExplosion != null)
            {
                GameObject exObj = Object.Instantiate(vanillaExplosion, pos, Quaternion.identity);
                // Every Explosion component in the spawned prefab gets the same size and damage,
                // and enemy damage is left unscaled.
                foreach (Explosion ex in exObj.GetComponentsInChildren<Explosion>())
                {
                    ex.maxSize = 4f;
                    ex.damage = 25;
                    ex.playerDamageOverride = 25;
                    ex.enemyDamageMultiplier = 1.0f;
                }
            }

            if (MonoSingleton<StyleHUD>.Instance != null)
            {
                // The label follows the configured language and falls back to English when the
                // setting is null.
                string comboColor = (PluginConfig.Language?.value == ModLanguage.Russian)
                    ? "<color=#FFD700>ВЗРЫВ МОНЕТКИ</color>"
                    : "<color=#FFD700>COIN EXPLOSION</color>";
                MonoSingleton<StyleHUD>.Instance.AddPoints(25, comboColor, null, null, -1, "", "");
            }

            // Removes the whole coin object, not just this component, so the coin is gone after
            // exploding.
            Destroy(gameObject);
        }
    }
}
