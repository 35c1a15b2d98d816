/*
 * Loads a partner's FIDO UAF policy stored as JSON and deserializes it. For "Reg", userId must be
 * non-zero, and each active registered device of that user under the partner is appended to the
 * policy's disallowed list by AAID and key handle, so the policy disallows those authenticators.
 * For "Auth", the stored policy is returned unchanged. Any other operation yields null.
 */
using Newtonsoft.Json;
using CymeDor.FIDO.UAF;
using ElsaRix.JSON.Type;
using SolvoVex.Context;
using SolvoVex.Entity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CymeDor.Services.Factories
{
    public static class PolicyFactory
    {
        /// <summary>
        /// Get the appropriate policy object 
        /// </summary>
        /// <param name="db"></param>
        /// <param name="partnerId"></param>
        /// <param name="operation"></param>
        /// <returns></returns>
        public static Policy GetPolicy(SolvoVexContext db, int partnerId, string operation, int userId = 0)
        {
            Policy policy = null;
            string policyJson = "";
            switch (operation)
            {
                case "Reg":
                    // Expects a registration policy row for the partner; with none, FirstOrDefault
                    // gives null and reading Json throws. The Auth case behaves the same way.
                    policyJson = db.FidopolicyJson.Where(x => ((x.PartnerId == partnerId) && x.PolicyType == "Registration")).FirstOrDefault().Json;
                    policy = JsonConvert.DeserializeObject<Policy>(policyJson);
                    // The userId check runs after the policy is loaded, so a missing policy throws
                    // before this check.
                    if (userId == 0)
                        throw new ArgumentException("userId was not set.");

                    // A device counts as active when both a key handle and an AAID are set and
                    // Deregistered is not 1.
                    List<DeviceFidoapp> devicesToDeRegister = db.DeviceFidoapp.Where(x => x.PartnerId == partnerId)
                        .Where(x => x.KeyHandleB64 != null)
                        .Where(x => x.Aaid != null)
                        .Where(x => x.PartnerUserId == userId)
                        .Where(x => x.Deregistered != 1).ToList();
                    if (devicesToDeRegister.Count > 0)
                    {
                        // For example, a policy with 2 disallowed entries and 3 devices gives an
                        // array of 5, with the devices filling slots 2 to 4.
                        int newDisallowedSize = policy.Disallowed.Length + devicesToDeRegister.Count;
                        int inDisallowedPos = policy.Disallowed.Length;

                        MatchCriteria[] disallowedCriteria = new MatchCriteria[newDisallowedSize];
                        Array.Copy(policy.Disallowed, disallowedCriteria, policy.Disallowed.Length);

                        foreach (DeviceFidoapp fidoApp in devicesToDeRegister)
                        {
                            // Builds one criterion per device, matching its AAID and using its
                            // stored base64url key handle as the key id.
                            MatchCriteria newItem = new MatchCriteria
                            {
                                Aaid = new string[] { fidoApp.Aaid },
                                KeyIds = new Base64UrlData[] { new Base64UrlData(fidoApp.KeyHandleB64) },
                            };

                            disallowedCriteria[inDisallowedPos] = newItem;
                            inDisallowedPos++;
                        }

                        policy.Disallowed = disallowedCriteria;
                    }
                    break;
                case "Auth":
                    policyJson = db.FidopolicyJson.Where(x => ((x.PartnerId == partnerId) && x.PolicyType == "Authentication")).FirstOrDefault().Json;
                    policy = JsonConvert.DeserializeObject<Policy>(policyJson);
                    break;

            }

            return policy;
        }
    }
}
