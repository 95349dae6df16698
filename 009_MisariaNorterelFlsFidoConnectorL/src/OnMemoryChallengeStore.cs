/*
 * Keeps issued challenges in memory, in one list per user keyed by the web-safe Base64 form of the
 * user id. Each public method fetches or creates that list, locks it and drops expired entries
 * before it adds, pops or removes a challenge. Because of this, a challenge can be handed out by
 * at most one Get or Consume call. Dispose releases the random generator.
 */
using Misaria.Norterel.Fido2.Utils.Encoding;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Misaria.Norterel.Fls.Fido.Connector.Local
{
    public class OnMemoryChallengeStore : IChallengeStore, IDisposable
    {
        /// <summary>
        /// Number of random bytes in each new challenge; it is read on every CreateChallenge call,
        /// so a change affects only later challenges.
        /// </summary>
        public int ChallengeLength { get; set; } = 32;

        /// <summary>
        /// Challenge expiration span
        /// Default expiration span is 3 minutes
        /// </summary>
        public TimeSpan ExpirationSpan { get; set; } = TimeSpan.FromSeconds(180);

        RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
        /// <summary>
        /// Maps an encoded user id to that user's challenges in creation order, oldest first;
        /// entries are never removed from the dictionary, even once the list is empty.
        /// </summary>
        private Dictionary<string, List<ChallengeInfo>> challengeDic = new Dictionary<string, List<ChallengeInfo>>();

        private class ChallengeInfo
        {
            public byte[] Challenge { get; set; }

            public DateTime ExpirationDateTime { get; set; }
        }

        public byte[] CreateChallenge(byte[] userId)
        {
            var challengeList = GetChallengeList(userId);
            lock (challengeList)
            {
                RemoveExpired(challengeList);

                var challenge = new byte[ChallengeLength];
                bool exists;
                do
                {
                    exists = false;

                    rng.GetBytes(challenge);
                    foreach (var info in challengeList)
                    {
                        if (info.Challenge == challenge)
                        {
                            exists = true;
                        }
                    }
                }
                while (exists);


                // Expiry is fixed at creation: with the default 180 seconds, a challenge made at
                // 12:00:00 is dropped by any call on that user after 12:03:00.
                challengeList.Add(new ChallengeInfo()
                {
                    Challenge = challenge,
                    ExpirationDateTime = DateTime.Now + this.ExpirationSpan
                });

                return challenge;
            }
        }

        public byte[] GetLastChallenge(byte[] userId)
        {
            var challengeList = GetChallengeList(userId);
            lock (challengeList)
            {
                RemoveExpired(challengeList);

                if (challengeList.Count > 0)
                {
                    // The newest challenge is the last one appended; removing it stops it from
                    // being returned twice, and null means no unexpired challenge remains.
                    var index = challengeList.Count - 1;
                    var challenge = challengeList[index].Challenge;
                    challengeList.RemoveAt(index);
                    return challenge;
                }

                return null;
            }
        }

        public bool ConsumeMatchingChallenge(byte[] userId, byte[] challenge)
        {
            // A null challenge never matches, and in that case the user's list is neither created
            // nor cleaned.
            if (challenge == null) { return false; }

            var challengeList = GetChallengeList(userId);
            lock (challengeList)
            {
                RemoveExpired(challengeList);

                for (var i = 0; i < challengeList.Count; i++)
                {
                    // Compares contents byte by byte and removes the first match, so presenting
                    // the same challenge again returns false.
                    if (challengeList[i].Challenge.SequenceEqual(challenge))
                    {
                        challengeList.RemoveAt(i);
                        return true;
                    }
                }

                return false;
            }
        }

        private List<ChallengeInfo> GetChallengeList(byte[] userId)
        {
            var key = WebSafeBase64Converter.Encode(userId);
            // The dictionary lock makes the check-and-insert atomic, so concurrent callers for one
            // user get the same list instance to lock on.
            lock (challengeDic)
            {
                if (!challengeDic.ContainsKey(key))
                {
                    challengeDic[key] = new List<ChallengeInfo>();
                }

                return challengeDic[key];
            }
        }

        private void RemoveExpired(List<ChallengeInfo> challengeList)
        {
            var now = DateTime.Now;

            // Walks backwards so that RemoveAt does not shift entries that are still to be
            // checked.
            for (var i = challengeList.Count - 1; i >= 0; i--)
            {
                if (challengeList[i].ExpirationDateTime < now)
                {
                    challengeList.RemoveAt(i);
                }
            }
        }

        public void Dispose()
        {
            if (this.rng != null)
            {
                this.rng.Dispose();
            }
        }
    }
}
