using UnityEngine;
using __Scripts;
using __Scripts.AI.Habitats;

namespace ScavlandGunnerDirector
{
    public sealed partial class Plugin
    {
        private void ApplyOutposts()
        {
            foreach (AIOutpost post in UnityEngine.Object.FindObjectsByType<AIOutpost>(FindObjectsSortMode.None))
                ApplyOutpost(post);
            // A destroyed outpost compares equal to null; its record is dropped.
            deadPosts.Clear();
            foreach (AIOutpost post in capacities.Keys) if (post == null) deadPosts.Add(post);
            foreach (AIOutpost post in deadPosts) capacities.Remove(post);
        }
        /// <summary>
        /// The Gunner campaign deadline runs rate times faster than native; 1 puts the native pace
        /// back. The clock remembers what it wrote, so calling again with the same rate changes
        /// nothing.
        /// </summary>
        private void AdjustDeadline(float rate)
        {
            ulong deadline = (ulong)fields["_nextCampaignSeconds"].GetValue(manager);
            Set("_nextCampaignSeconds", campaignClock.Adjust(deadline, GameManager.WorldSeconds, rate));
        }
        /// <summary>The nearest Gunner outpost within the search radius, or null.</summary>
        private AIOutpost NearbyPost(Vector2 position)
        {
            AIOutpost nearest = null;
            float best = searchRadius * searchRadius;
            foreach (AIOutpost post in UnityEngine.Object.FindObjectsByType<AIOutpost>(FindObjectsSortMode.None))
            {
                float distance = ((Vector2)post.transform.position - position).sqrMagnitude;
                if (post.faction == FactionName.gangsters_one && distance <= best) { nearest = post; best = distance; }
            }
            return nearest;
        }
        private void ReportStatus()
        {
            LogFactionCensus();
            LogMobility();
        }
    }
}
