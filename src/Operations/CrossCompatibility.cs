/*
 * Keeps a process-wide cache of version-to-version compatibility issues and uses it to rate sets
 * of versions and to search for combinations of versions with no recorded issue.
 * GetCrossCompatibility fills CompatibilityCache from PcdcService on a worker thread that the
 * caller joins. CheckCrossCompatibility and GetCompatibilityChoices read only that cache, so it
 * must be filled first; with an empty cache every set looks free of issues.
 * CheckCrossCompatibility reports the most severe status per version. GetCompatibilityChoices
 * groups entities that share possible issues, builds current, closest and latest choices for each
 * group through pruning and an ordered exhaustive search, and marks each choice with the versions
 * it conflicts with.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using TELVEVIO.CFPlus.CommonLibrary;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.PlugIn.PCDC.DataTypes;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations
{
    /// <summary>
    /// Cross compatibility operation
    /// </summary>
    public static class CrossCompatibility
    {
        /// <summary>
        /// Compatibility cache
        /// </summary>
        internal static readonly ConcurrentDictionary<int, List<CompatibilityInfo>> CompatibilityCache = new ConcurrentDictionary<int, List<CompatibilityInfo>>();

        /// <summary>
        /// Get cross compatibility
        /// </summary>
        /// <param name="cipKeys"></param>
        public static void GetCrossCompatibility(List<CipKey> cipKeys)
        {
            // A null or empty key list neither logs nor starts the worker thread.
            if (cipKeys == null || cipKeys.Count == 0)
            {
                return;
            }
                
            var outputMessage = $"Start to load compatibility data";
            LogHelper.OutputLog(outputMessage);

            // The caller blocks on Join until loading has finished, so the cache is filled when
            // GetCrossCompatibility returns. A failure on the thread is raised again here.
            ExceptionDispatchInfo error = null;
            // The worker catches every exception and stores it in error, because an exception left
            // unhandled on a thread ends the process. ExceptionDispatchInfo keeps the original
            // stack trace for the later Throw.
            var threadGetCrossCompatibility = new Thread(() =>
            {
                try { GetCrossCompatibilityInfo(cipKeys); }
                catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
            })
            {
                // IsBackground lets the process exit while this thread still runs; since the
                // caller joins it, this only matters if the process shuts down during the load.
                Name = "GetCrossCompatibility",
                IsBackground = true
            };
            threadGetCrossCompatibility.Start();
            threadGetCrossCompatibility.Join();
            // error is written by the worker and read only after Join returns, when the worker has
            // finished with it.
            error?.Throw();

            // Reached only when the load ended without an exception.
            outputMessage = $"Finish to load compatibility data";
            LogHelper.OutputLog(outputMessage);
        }

        /// <summary>
        /// Get cross compatibility info
        /// </summary>
        /// <param name="cipKeys">Cip keys</param>
        private static void GetCrossCompatibilityInfo(IReadOnlyCollection<CipKey> cipKeys)
        {
            // Collects the distinct version ids of every series of every product found for the
            // keys. It asks PCDC for compatibility only when at least one of them has no cache
            // entry, and then it requests all collected ids again, not just the missing ones.
            if (cipKeys == null || cipKeys.Count == 0)
            {
                return;
            }
                
            // The timing wraps only the product lookup; the compatibility fetch logs its own
            // duration.
            var startTime = DateTimeOffset.UtcNow;
            var products = PcdcService.GetProducts(cipKeys);
            var durationTime = DateTimeOffset.UtcNow - startTime;
            var outputMessage = $"GetCrossCompatibility by cip keys. Duration of getting products is: '{durationTime.ToString()}'";
            LogHelper.OutputLog(outputMessage);

            var versionIds = new List<int>();
            var isAllFromCache = true;

            foreach (var product in products)
            {
                // The Where filter is evaluated lazily while the loop adds to versionIds, so an id
                // met twice, even inside the same product, is added once. Example: series with
                // versions 5, 6 and 6, 7 yield 5, 6, 7.
                foreach(var version in product.Series.SelectMany(series => series.Versions.Where(version => !versionIds.Contains(version.VersionId))))
                {
                    versionIds.Add(version.VersionId);

                    // One id without a cache entry is enough to force a fetch; an id cached with
                    // an empty list counts as present.
                    if (!CompatibilityCache.ContainsKey(version.VersionId))
                    {
                        isAllFromCache = false;
                    }
                }
            }

            // When the products yield no versions, versionIds is empty, isAllFromCache stays true
            // and this branch returns without calling PCDC.
            if (isAllFromCache)
            {
                outputMessage = $"All compatibility data are in cache";
                LogHelper.OutputLog(outputMessage);
                return;
            }

            GetCompatibilityInfo(versionIds);
        }

        /// <summary>
        /// Get compatibility info from PCDC
        /// </summary>
        /// <param name="versionIds">Version ids</param>
        private static void GetCompatibilityInfo(IReadOnlyCollection<int> versionIds)
        {
            // Fetches compatibility rows for the ids from PCDC and merges them into
            // CompatibilityCache. Each returned version gets an entry, even an empty one. Only
            // statuses that map to something other than Compatible are stored, as
            // CompatibilityInfo items that name the other version. Existing items are kept, so
            // cached data only grows across calls.
            if (versionIds == null || versionIds.Count == 0)
            {
                return;
            }

            var startTime = DateTimeOffset.UtcNow;
            // A new PcdcService instance is created for every fetch.
            var pcdcService = new PcdcService();
            var compatibilityVersions = pcdcService.GetCompatibility(versionIds);
            var durationTime = DateTimeOffset.UtcNow - startTime;
            var outputMessage = $"Duration to get compatibility from PCDC is: '{durationTime.ToString()}'";
            LogHelper.OutputLog(outputMessage);

            // A null answer leaves the cache unchanged; the elapsed time and the number of
            // requested ids are still logged.
            if (compatibilityVersions == null)
            {
                durationTime = DateTimeOffset.UtcNow - startTime;
                outputMessage = $"Get CrossCompatibility with no result for '{versionIds.Count}' version ids with time span '{durationTime.ToString()}'";
                LogHelper.OutputLog(outputMessage);
                return;
            }

            foreach(var compatibilityVersion in compatibilityVersions)
            {
                //Add version id if not exists
                if (!CompatibilityCache.ContainsKey(compatibilityVersion.VersionId))
                {
                    // TryAdd returns false without replacing anything if the key was added between
                    // the check and this call, so an existing list is never overwritten.
                    CompatibilityCache.TryAdd(compatibilityVersion.VersionId, new List<CompatibilityInfo>());
                }

                //Update issue if exists
                if (compatibilityVersion.Compatibility != null && compatibilityVersion.Compatibility.Any())
                {
                    // list is the instance held in the cache, so each Add below changes the cached
                    // data directly and becomes visible to readers of the cache as it happens.
                    var list = CompatibilityCache[compatibilityVersion.VersionId];
                    var isDataChanged = false;

                    foreach(var compatibilityInfo in compatibilityVersion.Compatibility)
                    {
                        // Statuses that map to Compatible, including empty and unknown texts, are
                        // skipped, so the cache holds only Incompatible and MaybeCompatible items.
                        var status = GetCompatibilityStatus(compatibilityInfo.Status);
                        if (status != CompatibilityStatus.Compatible)
                        {
                            var info = new CompatibilityInfo()
                            {
                                VersionId = compatibilityInfo.VersionId,
                                Status = GetCompatibilityStatus(compatibilityInfo.Status)
                            };
                            // Duplicates are judged by the other version id alone, so the first
                            // status stored for a pair wins. Example: if version 10 already holds
                            // {20, MaybeCompatible}, a later {20, Incompatible} is not added and
                            // 10 still reports MaybeCompatible for 20.
                            if(!IsCompatibilityIncluded(list, info))
                            {
                                isDataChanged = true;
                                list.Add(info);
                            }
                        }
                    }

                    if (isDataChanged)
                    {
                        CompatibilityCache.TryUpdate(compatibilityVersion.VersionId, list, CompatibilityCache[compatibilityVersion.VersionId]);
                    }
                }
            }
            // This time span covers both the PCDC call and the merge into the cache.
            durationTime = DateTimeOffset.UtcNow - startTime;
            outputMessage = $"Get CrossCompatibility for '{versionIds.Count}' version ids with time span '{durationTime.ToString()}'";
            LogHelper.OutputLog(outputMessage);
        }

        /// <summary>
        /// Check whether compatibility information includes specified version
        /// </summary>
        /// <param name="compatibilityInfos">Compatibility information</param>
        /// <param name="compatibilityInfo">Compatibility information to check</param>
        /// <returns>Check result</returns>
        internal static bool IsCompatibilityIncluded(IReadOnlyCollection<CompatibilityInfo> compatibilityInfos, CompatibilityInfo compatibilityInfo)
        {
            // Matches on VersionId only and ignores Status. A null or empty collection contains
            // nothing; otherwise compatibilityInfo must not be null.
            if (compatibilityInfos == null || compatibilityInfos.Count == 0)
            {
                return false;
            }
            
            return compatibilityInfos.Any(compareCompatibilityInfo => compareCompatibilityInfo.VersionId == compatibilityInfo.VersionId);
        }

        /// <summary>
        /// Get compatibility status
        /// </summary>
        /// <param name="status">PCDC status</param>
        /// <returns>Compatibility status</returns>
        private static CompatibilityStatus GetCompatibilityStatus(string status)
        {
            // Maps the PCDC text case-insensitively through ToLower, which uses the current
            // culture. Only "not compatible" and "may be compatible" give a status other than
            // Compatible; null, empty, "obsolete", "no known issues or dependencies" and every
            // other text give Compatible.
            var compatibilityStatus = CompatibilityStatus.Compatible;

            if (string.IsNullOrEmpty(status))
            {
                return compatibilityStatus;
            }
            
            switch (status.ToLower())
            {
                case "compatible":
                    compatibilityStatus = CompatibilityStatus.Compatible;
                    break;
                case "not compatible":
                    compatibilityStatus = CompatibilityStatus.Incompatible;
                    break;
                case "may be compatible":
                    compatibilityStatus = CompatibilityStatus.MaybeCompatible;
                    break;
                case "obsolete":
                case "no known issues or dependencies":
                    compatibilityStatus = CompatibilityStatus.Compatible;
                    break;
                default:
                    compatibilityStatus = CompatibilityStatus.Compatible;
                    break;
            }
                
            return compatibilityStatus;
        }

        /// <summary>
        /// Check cross compatibility by specified version ids
        /// </summary>
        /// <param name="versionIds">Version ids</param>
        /// <returns>Version id and compatibility</returns>
        public static Dictionary<int, CompatibilityStatus> CheckCrossCompatibility(List<int> versionIds)
        {
            // Full data puts every distinct input id in the result, rated Compatible when it has
            // no cached issue against another input id. Example: ids [1,2,3] where cache[1] holds
            // {2, Incompatible} give {1: Incompatible, 2: Compatible, 3: Compatible}. Issues are
            // read from each id's own cache entry, so 2 stays Compatible unless cache[2] names 1.
            var compatibilityIssuesDict = CheckCrossCompatibilityInfo(versionIds, true);

            // A null or empty input gives null, not an empty dictionary.
            if (compatibilityIssuesDict == null)
            {
                return null;
            }

            var result = new Dictionary<int, CompatibilityStatus>();

            foreach (var versionId in compatibilityIssuesDict.Keys)
            {
                var maxCompatibilityStatus = GetMostSevereCompatibilityStatus(versionId, compatibilityIssuesDict);
                result.Add(versionId, maxCompatibilityStatus);
            }

            return result;
        }

        /// <summary>
        /// Check cross compatibility info by specified version ids
        /// </summary>
        /// <param name="versionIds">Version ids</param>
        /// <param name="requireFullData">Whether require full data</param>
        /// <returns>Version id and compatibility</returns>
        private static Dictionary<int, List<CompatibilityInfo>> CheckCrossCompatibilityInfo(List<int> versionIds, bool requireFullData = false)
        {
            // Builds, for each distinct requested id, the cached issue items whose other version
            // is also requested, so only issues inside the requested set count. Example: ids
            // [1,2,3], cache[1] = [{2, Incompatible}, {5, MaybeCompatible}], cache[2] empty, 3 not
            // cached. Without full data the result is {1: [{2}]}; with it {1: [{2}], 2: [], 3:
            // []}.
            if (versionIds == null || versionIds.Count == 0)
            {
                return null;
            }

            var compatibilityIssuesDict = new Dictionary<int, List<CompatibilityInfo>>();
            // Distinct only rebinds the local parameter; the caller's list keeps its order and
            // duplicates, which callers rely on to map results back by position.
            versionIds = versionIds.Distinct().ToList();

            foreach(var versionId in versionIds)
            {
                if (CompatibilityCache.ContainsKey(versionId) || requireFullData)
                {
                    // Ids missing from the cache still get a key when full data is required; that
                    // is how CheckCrossCompatibility reports them as Compatible.
                    compatibilityIssuesDict.Add(versionId, new List<CompatibilityInfo>());
                }

                if (CompatibilityCache.ContainsKey(versionId))
                {
                    // The IsCompatibilityIncluded test keeps at most one item per other version id
                    // in this result list.
                    foreach (var compatibilityInfo in CompatibilityCache[versionId].Where(compatibilityInfo => versionIds.Contains(compatibilityInfo.VersionId) && !IsCompatibilityIncluded(compatibilityIssuesDict[versionId], compatibilityInfo)))
                    {
                        compatibilityIssuesDict[versionId].Add(compatibilityInfo);
                    }

                    if (!requireFullData && compatibilityIssuesDict[versionId].Count == 0)
                    {
                        // Dropping empty entries makes a result without full data empty exactly
                        // when no requested id lists an issue with another requested id, which
                        // callers test for.
                        compatibilityIssuesDict.Remove(versionId);
                    }
                }
            }

            return compatibilityIssuesDict;
        }

        /// <summary>
        /// Get most severity compatibility status
        /// </summary>
        /// <param name="versionId">Version id</param>
        /// <param name="compatibilityIssuesDict">Dictionary with version id and compatibility info list</param>
        /// <returns>Compatibility status</returns>
        private static CompatibilityStatus GetMostSevereCompatibilityStatus(int versionId, IReadOnlyDictionary<int, List<CompatibilityInfo>> compatibilityIssuesDict)
        {
            // Ranks Incompatible above MaybeCompatible above Compatible and stops at the first
            // Incompatible item. An id missing from the dictionary, or a null dictionary, rates
            // Compatible. Example: items [MaybeCompatible, Compatible, Incompatible] give
            // Incompatible; [MaybeCompatible, Compatible] give MaybeCompatible.
            if (compatibilityIssuesDict == null || !compatibilityIssuesDict.ContainsKey(versionId))
            {
                return CompatibilityStatus.Compatible;
            }

            var compatibilityStatus = CompatibilityStatus.Compatible;
            var currentInfos = compatibilityIssuesDict[versionId];
            foreach(var info in currentInfos)
            {
                if(info.Status == CompatibilityStatus.Incompatible)
                {
                    compatibilityStatus = CompatibilityStatus.Incompatible;
                    break;
                }

                if(info.Status == CompatibilityStatus.MaybeCompatible)
                {
                    compatibilityStatus = CompatibilityStatus.MaybeCompatible;
                }
            }
            return compatibilityStatus;
        }

        /// <summary>
        /// Get compatibility choices by compatibility entities
        /// </summary>
        /// <param name="compatibilityEntities">Compatibility entities</param>
        /// <returns>Compatibility choices</returns>
        public static Dictionary<CompatibilityChoiceType, List<CompatibilityChoice>> GetCompatibilityChoices(List<CompatibilityEntity> compatibilityEntities)
        {
            // A null or empty input gives null rather than a dictionary.
            if (compatibilityEntities == null || compatibilityEntities.Count == 0)
            {
                return null;
            }

            // Each entity joins or merges every group whose candidate versions show a recorded
            // issue with its own, so issues are only looked for inside a group and each search
            // stays smaller.
            var entityLists = GroupCompatibilityEntities(compatibilityEntities);
            // The dictionary is seeded with all three types, so for any non-empty input the result
            // has Current, Closest and Latest keys.
            var dict = new Dictionary<CompatibilityChoiceType, List<CompatibilityInfoEx>>
            {
                { CompatibilityChoiceType.Current, new List<CompatibilityInfoEx>() },
                { CompatibilityChoiceType.Closest, new List<CompatibilityInfoEx>() },
                { CompatibilityChoiceType.Latest, new List<CompatibilityInfoEx>() }
            };

            var currentInfos = new List<CompatibilityInfoEx>();
            var closestCompatibleChoices = new List<CompatibilityInfoEx>();
            var latestCompatibleChoices = new List<CompatibilityInfoEx>();

            foreach (var entities in entityLists)
            {
                //Get current
                var versionIds = GetVersionIds(entities);
                // Full data gives every current version an entry, so each one is rated against the
                // current versions of its own group only, not against other groups.
                var resultDict = CheckCrossCompatibilityInfo(versionIds, true);
                var currentInfoExs = entities.Select(compatibilityEntity => new CompatibilityInfoEx
                {
                    DeviceKey = compatibilityEntity.DeviceKey,
                    Info = new CompatibilityInfo
                    {
                        VersionId = compatibilityEntity.CurrentVersionId, Status = GetMostSevereCompatibilityStatus(compatibilityEntity.CurrentVersionId, resultDict)
                    }
                }).ToList();
                currentInfos.AddRange(currentInfoExs);
                
                //Get closest compatible choices
                var closestChoices = CalculateCompatibleChoiceByMultiThreads(entities, CompatibilityChoiceType.Closest);
                if (closestChoices == null || closestChoices.Count == 0)
                {
                    closestChoices = currentInfoExs;
                }
                closestCompatibleChoices.AddRange(closestChoices);

                //Get latest compatible choices
                var latestChoices = CalculateCompatibleChoiceByMultiThreads(entities, CompatibilityChoiceType.Latest);
                if (latestChoices == null || latestChoices.Count == 0)
                {
                    latestChoices = currentInfoExs;
                }
                latestCompatibleChoices.AddRange(latestChoices);
            }

            dict[CompatibilityChoiceType.Current] = currentInfos;
            dict[CompatibilityChoiceType.Closest] = closestCompatibleChoices;
            dict[CompatibilityChoiceType.Latest] = latestCompatibleChoices;

            // Each type's list is the concatenation of the groups' lists, so entries follow group
            // order rather than the input order of compatibilityEntities.
            return GenerateFullCompatibilityChoices(dict);
        }

        /// <summary>
        /// Get version ids from compatibility entities
        /// </summary>
        /// <param name="compatibilityEntities">Compatibility entities</param>
        /// <returns>Version ids</returns>
        private static List<int> GetVersionIds(IReadOnlyCollection<CompatibilityEntity> compatibilityEntities)
        {
            // Returns distinct current version ids in first-seen order; the lazy Where sees ids
            // added during the loop, so repeats are skipped.
            var versionIds = new List<int>();
            
            if (compatibilityEntities == null || compatibilityEntities.Count == 0)
            {
                return versionIds;
            }

            foreach (var compatibilityEntity in compatibilityEntities.Where(compatibilityEntity => !versionIds.Contains(compatibilityEntity.CurrentVersionId)))
            {
                versionIds.Add(compatibilityEntity.CurrentVersionId);
            }
            return versionIds;
        }
        
        /// <summary>
        /// Get version ids from compatibility infos
        /// </summary>
        /// <param name="infoExs">Compatibility infoExs</param>
        /// <returns>Version ids</returns>
        private static List<int> GetVersionIds(IReadOnlyCollection<CompatibilityInfoEx> infoExs)
        {
            // Works like the entity overload but reads Info.VersionId, so Info must not be null.
            var versionIds = new List<int>();
            
            if (infoExs == null || infoExs.Count == 0)
            {
                return versionIds;
            }

            foreach (var infoEx in infoExs.Where(infoEx => !versionIds.Contains(infoEx.Info.VersionId)))
            {
                versionIds.Add(infoEx.Info.VersionId);
            }
            
            return versionIds;
        }

        /// <summary>
        /// Get version ids from compatibility infos
        /// </summary>
        /// <param name="infos">Compatibility infos</param>
        /// <returns>Version ids</returns>
        private static List<int> GetFullVersionIds(IReadOnlyCollection<CompatibilityInfo> infos)
        {
            // Unlike GetVersionIds, keeps duplicates and order, so position i still matches entity
            // i; CalculateCompatibleChoice relies on that when it pairs recomputed statuses with
            // entities.
            var versionIds = new List<int>();
            
            if (infos == null || infos.Count == 0)
            {
                return versionIds;
            }

            versionIds.AddRange(infos.Select(info => info.VersionId));

            return versionIds;
        }

        /// <summary>
        /// Generate full compatibility choices
        /// </summary>
        /// <param name="dict">Dictionary</param>
        /// <returns>Full compatibility choices</returns>
        private static Dictionary<CompatibilityChoiceType, List<CompatibilityChoice>> GenerateFullCompatibilityChoices(Dictionary<CompatibilityChoiceType, List<CompatibilityInfoEx>> dict)
        {
            // Converts each choice type's list on its own; a null list for a type becomes a null
            // entry in the result.
            if (dict == null)
            {
                return null;
            }

            var fullResult = new Dictionary<CompatibilityChoiceType, List<CompatibilityChoice>>();

            foreach (var type in dict.Keys)
            {
                var infoExs = dict[type];
                var choices = GenerateCompatibilityChoice(infoExs);
                fullResult.Add(type, choices);
            }

            return fullResult;
        }

        /// <summary>
        /// Generate compatibility checks
        /// </summary>
        /// <param name="compatibilityInfoExs">Compatibility info list</param>
        /// <returns>Compatibility choices</returns>
        private static List<CompatibilityChoice> GenerateCompatibilityChoice(IReadOnlyCollection<CompatibilityInfoEx> compatibilityInfoExs)
        {
            // Turns each info into a CompatibilityChoice and, for a choice whose own status is not
            // Compatible, lists the other versions in the whole list that it has issues with,
            // grouped by status. Issues are looked up across every entry of the list, which can
            // span several groups, while the choice's Status is taken from the info unchanged.
            if (compatibilityInfoExs == null)
            {
                return null;
            }

            var list = new List<CompatibilityChoice>();

            //Get issues
            var versionIds = GetVersionIds(compatibilityInfoExs);
            // Without full data, ids with no issue inside this list are absent from dict; an empty
            // input list makes dict null and the result an empty list.
            var dict = CheckCrossCompatibilityInfo(versionIds);

            if (dict == null)
            {
                return list;
            }

            foreach (var compatibilityInfoEx in compatibilityInfoExs)
            {
                //Build choice
                var choice = new CompatibilityChoice
                {
                    DeviceKey = compatibilityInfoEx.DeviceKey,
                    VersionId = compatibilityInfoEx.Info.VersionId,
                    Status = compatibilityInfoEx.Info.Status
                };

                var dictInfo = new Dictionary<CompatibilityStatus, List<int>>();
                // Example: a choice for version 10 with status Incompatible, where dict[10] holds
                // {20, Incompatible} and {30, MaybeCompatible}, gets {Incompatible: [20],
                // MaybeCompatible: [30]}. A Compatible choice always gets an empty dictionary,
                // even if dict has issues for its version.
                if (choice.Status != CompatibilityStatus.Compatible && dict.ContainsKey(choice.VersionId))
                {
                    var values = dict[choice.VersionId];
                    foreach (var value in values.Where(info => info.Status != CompatibilityStatus.Compatible))
                    {
                        if (dictInfo.ContainsKey(value.Status))
                        {
                            // Keeps each version id at most once under one status.
                            if (!dictInfo[value.Status].Contains(value.VersionId))
                            {
                                dictInfo[value.Status].Add(value.VersionId);
                            }
                        }
                        else
                        {
                            dictInfo.Add(value.Status, new List<int>{value.VersionId});
                        }
                    }
                }

                choice.VersionIdsWithCompatibilityIssues = dictInfo;
                list.Add(choice);
            }

            return list;
        }

        /// <summary>
        /// Calculate compatibility choice by multiple threads
        /// </summary>
        /// <param name="compatibilityEntities">Compatibility entity list</param>
        /// <param name="choiceType">Choice type</param>
        /// <returns>Compatibility info list</returns>
        private static List<CompatibilityInfoEx> CalculateCompatibleChoiceByMultiThreads(IReadOnlyList<CompatibilityEntity> compatibilityEntities, CompatibilityChoiceType choiceType)
        {
            // Returns one CompatibilityInfoEx per entity in input order, an empty list when no
            // fitting combination was found, or null when there are no entities.
            if (compatibilityEntities == null || compatibilityEntities.Count == 0)
            {
                return null;
            }

            var outputMessage = $"Start to calculate '{choiceType}' compatibility choices.";
            LogHelper.OutputLog(outputMessage);

            // A single entity needs no search: it keeps its current version, or for Latest when
            // unlocked takes the first selectable version, which is the first candidate a Latest
            // search would try. Its status is set to Compatible without a cache lookup.
            if (compatibilityEntities.Count == 1)
            {
                var compatibilityEntity = compatibilityEntities[0];
                var versionId = compatibilityEntity.CurrentVersionId;
                if (choiceType == CompatibilityChoiceType.Latest && !compatibilityEntity.Locked && compatibilityEntity.SelectableVersionIds != null &&
                    compatibilityEntity.SelectableVersionIds.Count > 0)
                {
                    versionId = compatibilityEntity.SelectableVersionIds[0];
                }
                var result = new CompatibilityInfoEx
                {
                    DeviceKey = compatibilityEntity.DeviceKey,
                    Info = new CompatibilityInfo
                    {
                        Status = CompatibilityStatus.Compatible,
                        VersionId = versionId
                    }
                };

                outputMessage = $"End to calculate '{choiceType}' compatible choices";
                LogHelper.OutputLog(outputMessage);
                return new List<CompatibilityInfoEx> { result };
            }
            else
            {
                // The second search runs on the entities in reverse order. FindCompatibleChoice
                // varies the last row fastest, so reversing changes which entity's candidates
                // change first and can reach a fitting combination after a different number of
                // tries.
                var reversedCompatibilityEntities = new List<CompatibilityEntity>(compatibilityEntities);
                reversedCompatibilityEntities.Reverse();
                var compatibleChoice1 = new List<CompatibilityInfoEx>();
                var compatibleChoice2 = new List<CompatibilityInfoEx>();

                // Passing the captured local by ref lets CalculateCompatibleChoice fill the list
                // object this method reads back; the list is not null, so it is cleared and filled
                // in place.
                var thread1 = new Thread(() => CalculateCompatibleChoice(compatibilityEntities, choiceType, ref compatibleChoice1))
                {
                    Name = "CalculateCompatibleChoice1",
                    IsBackground = true
                };
                thread1.Start();

                var thread2 = new Thread(() => CalculateCompatibleChoice(reversedCompatibilityEntities, choiceType, ref compatibleChoice2))
                {
                    Name = "CalculateCompatibleChoice2",
                    IsBackground = true
                };
                thread2.Start();

                // Polls until either thread ends. The first to end supplies the result even if its
                // list is empty, in which case the caller falls back to the current versions.
                while (thread1.IsAlive && thread2.IsAlive)
                {
                    Thread.Sleep(1);
                }

                outputMessage = $"End to calculate '{choiceType}' compatible choices";
                LogHelper.OutputLog(outputMessage);

                if (thread1.IsAlive)
                {
                    // The forward search is still running, so the reversed search's result is
                    // used.
                    thread1.Abort();
                    // The reversed search yields its choices in reversed entity order, so they are
                    // turned back to match compatibilityEntities.
                    compatibleChoice2.Reverse();
                    return compatibleChoice2;
                }

                if (thread2.IsAlive)
                {
                    thread2.Abort();
                    return compatibleChoice1;
                }

                // When neither thread is still running, the forward search's result is used.
                return compatibleChoice1;
            }
        }

        /// <summary>
        /// Calculate compatible choice
        /// </summary>
        /// <param name="compatibilityEntities">Compatibility entity list</param>
        /// <param name="choiceType">Choice type</param>
        /// <param name="compatibleChoices">Compatibility info list</param>
        private static void CalculateCompatibleChoice(IReadOnlyList<CompatibilityEntity> compatibilityEntities, CompatibilityChoiceType choiceType, ref List<CompatibilityInfoEx> compatibleChoices)
        {
            // The output list is reset first, so after every early return or failed search the
            // caller sees an empty list.
            if (compatibleChoices == null)
            {
                compatibleChoices = new List<CompatibilityInfoEx>();
            }
            else
            {
                compatibleChoices.Clear();
            }

            if (compatibilityEntities == null || compatibilityEntities.Count == 0)
            {
                return;
            }

            string outputMessage;
            
            //Prepare alternatives
            var alternatives = GetAlternativeVersionIds(compatibilityEntities, choiceType);

            //Get filter info
            var filterInfoList = GetFilterInfo(alternatives, out var removeIndexes);
            if (removeIndexes != null)
            {
                foreach (var removeIndex in removeIndexes)
                {
                    alternatives.RemoveAt(removeIndex);
                }
            }
            
            //Update alternatives
            while (UpdateCompatibleAlternatives(ref alternatives))
            {
                // Pruning repeats until a pass removes nothing, because removing a candidate from
                // one row can leave a candidate in another row conflicting with every remaining
                // option of some row.
                Thread.Sleep(1);
            }
            
            //Find compatible choice
            var compatibleChoice = FindCompatibleChoice(alternatives, choiceType);
            // excludedList maps a row index to the locked version removed there, so that version
            // can be put back at the same position after the retry.
            var excludedList = new Dictionary<int, int>();
            // fullCount is the row count before duplicate rows are collapsed and sizes the
            // expanded choice below.
            var fullCount = compatibilityEntities.Count;
            
            //If no compatible choice and locked entities exist, remove locked entities and try again
            if (compatibleChoice == null && HasLockedVersions(compatibilityEntities))
            {
                // The retry drops rows whose only candidate is a locked version and searches the
                // rest. Those versions are reinserted and rated afterwards, so the result may
                // contain issues involving them.
                var lockedVersionIds = GetLockedVersionIds(compatibilityEntities);
                if (lockedVersionIds != null)
                {
                    // Rows are rebuilt because pruning changed the earlier row lists in place.
                    alternatives = GetAlternativeVersionIds(compatibilityEntities, choiceType);
                    for (var i = 0; i < alternatives.Count; i++)
                    {
                        if (alternatives[i].Count == 1 && lockedVersionIds.Contains(alternatives[i][0]))
                        {
                            excludedList.Add(i, alternatives[i][0]);
                        }
                    }

                    var keyList = new List<int>(excludedList.Keys);
                    // Keys were added in ascending index order; removing from the highest index
                    // down keeps the lower indexes valid.
                    keyList.Reverse();
                    foreach (var removeIndex in keyList)
                    {
                        alternatives.RemoveAt(removeIndex);
                    }
                    
                    // From here fullCount counts only the rows that were not excluded, matching
                    // the row positions the new filter info refers to.
                    fullCount = alternatives.Count;

                    //Get filter info
                    filterInfoList = GetFilterInfo(alternatives, out removeIndexes);
                    if (removeIndexes != null)
                    {
                        foreach (var removeIndex in removeIndexes)
                        {
                            alternatives.RemoveAt(removeIndex);
                        }
                    }
            
                    //Update alternatives
                    while (UpdateCompatibleAlternatives(ref alternatives))
                    {
                        Thread.Sleep(1);
                    }
            
                    //Find compatible choice again
                    compatibleChoice = FindCompatibleChoice(alternatives, choiceType);
                }
            }

            //Generate full compatible choice by filter info
            var compatibleChoiceCount = compatibleChoice?.Count ?? 0;
            // Expansion is needed only when duplicate rows were collapsed; without removals the
            // choice already has one item per row.
            var hasFilterInfo = filterInfoList?.Count > 0 && removeIndexes?.Count > 0;
            if (hasFilterInfo)
            {
                // filterInfoList has one entry per searched row, so a count mismatch, which
                // happens when no choice was found, leaves the choice unexpanded and the final
                // count check then fails.
                if (filterInfoList.Count != compatibleChoiceCount)
                {
                    outputMessage = $"Cannot find compatible choices for '{choiceType}' type by filter";
                    LogHelper.OutputLog(outputMessage, LogEventLevel.Error);
                }
                else
                {
                    if (compatibleChoice != null)
                    {
                        var updateChoice = new List<CompatibilityInfo>();
                        // Example: filter info [[0,2],[1]] and choice [v1, v3] with fullCount 3
                        // give [v1, v3, v1]: the version found for a collapsed row goes to every
                        // index of its group, overwriting the default placeholders.
                        for (var i = 0; i < fullCount; i++)
                        {
                            updateChoice.Add(new CompatibilityInfo());
                        }
                        
                        for(var i = 0; i < compatibleChoice.Count; i++)
                        {
                            var info = compatibleChoice[i];
                            var allIndexes = filterInfoList[i];
                            foreach (var insertIndex in allIndexes.Where(insertIndex => insertIndex <= updateChoice.Count - 1))
                            {
                                updateChoice[insertIndex] = info;
                            }
                        }

                        compatibleChoice = updateChoice;
                        compatibleChoiceCount = compatibleChoice.Count;
                    }
                }
            }

            if (excludedList.Count > 0 && compatibleChoice != null)
            {
                //Insert back excluded
                foreach(var index in excludedList.Keys)
                {
                    // Example: excludedList {1: 7} and choice [a, b] become [a, 7, b]. Each key is
                    // the locked row's original position, so inserting from the lowest index up
                    // rebuilds the full row order.
                    var info = new CompatibilityInfo
                    {
                        VersionId = excludedList[index],
                        Status = CompatibilityStatus.Compatible
                    };
                    compatibleChoice.Insert(index, info);
                }

                //Get issues
                var versionIds = GetFullVersionIds(compatibleChoice);
                // The reinserted locked versions took no part in the search, so every status is
                // recomputed against the whole combination; unlike the plain path, the results can
                // be Incompatible or MaybeCompatible.
                var resultDict = CheckCrossCompatibilityInfo(versionIds, true);
                
                //Update status
                compatibleChoice = versionIds.Select(versionId => new CompatibilityInfo
                {
                    VersionId = versionId,
                    Status = GetMostSevereCompatibilityStatus(versionId, resultDict)
                }).ToList();

                compatibleChoiceCount = compatibleChoice.Count;
            }

            // Every entity must receive exactly one version; otherwise the error is logged and the
            // output stays empty.
            if (compatibilityEntities.Count != compatibleChoiceCount)
            {
                outputMessage = $"Cannot find compatible choices for '{choiceType}' type";
                LogHelper.OutputLog(outputMessage, LogEventLevel.Error);
                return;
            }

            if (compatibleChoice != null)
            {
                // Choices are paired with entities by position, which is why the earlier steps
                // keep row order intact.
                for (var i = 0; i < compatibilityEntities.Count; i++)
                {
                    var compatibilityEntity = compatibilityEntities[i];
                    var compatibilityInfo = compatibleChoice[i];

                    compatibleChoices.Add(new CompatibilityInfoEx
                    {
                        DeviceKey = compatibilityEntity.DeviceKey,
                        Info = compatibilityInfo
                    });
                }
            }
        }

        /// <summary>
        /// Get current selected version id index
        /// </summary>
        /// <param name="compatibilityEntity">Compatibility entity</param>
        /// <returns>Current version id selectable version id</returns>
        private static int GetCurrentSelectedVersionIdIndex(CompatibilityEntity compatibilityEntity)
        {
            // Returns the position of the first match of CurrentVersionId in SelectableVersionIds,
            // or -1 when the list is null, empty or does not hold it.
            if (compatibilityEntity.SelectableVersionIds == null || compatibilityEntity.SelectableVersionIds.Count == 0)
            {
                return -1;
            }

            for (var i = 0; i < compatibilityEntity.SelectableVersionIds.Count; i++)
            {
                if (compatibilityEntity.SelectableVersionIds[i] == compatibilityEntity.CurrentVersionId)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Check whether contains locked entities
        /// </summary>
        /// <param name="compatibilityEntities">Compatibility entity list</param>
        /// <returns>Check result</returns>
        private static bool HasLockedVersions(IReadOnlyCollection<CompatibilityEntity> compatibilityEntities)
        {
            // Null or empty input counts as having no locked entity.
            if (compatibilityEntities == null || compatibilityEntities.Count == 0)
            {
                return false;
            }

            return compatibilityEntities.Any(compatibilityEntity => compatibilityEntity.Locked);
        }

        /// <summary>
        /// Update compatible alternatives
        /// </summary>
        /// <param name="alternatives">Alternative list</param>
        /// <returns>Whether clear any</returns>
        private static bool UpdateCompatibleAlternatives(ref List<List<int>> alternatives)
        {
            // Removes every candidate that has a recorded issue with all candidates of some row,
            // since no combination could use it, and reports whether anything was removed. Only
            // the candidate's own cache entry is consulted. Example: rows [[1,2],[3]] where
            // cache[1] holds {3, Incompatible}: 1 conflicts with every candidate of row [3], so
            // rows become [[2],[3]] and true is returned.
            if (alternatives == null || alternatives.Count == 0)
            {
                return false;
            }

            var updatedAlternatives = new List<List<int>>();
            var needUpdate = false;
            
            // Rows are walked from last to first and each is inserted at the front of
            // updatedAlternatives, so row order is unchanged; the inner lists are the same
            // objects, edited in place.
            for(var alternativesIndex = alternatives.Count; alternativesIndex > 0; alternativesIndex--)
            {
                var alternative = alternatives[alternativesIndex - 1];
                for(var versionIdIndex = 0; versionIdIndex < alternative.Count; versionIdIndex++)
                {
                    var testVersionId = alternative[versionIdIndex];
                    // Each row, the candidate's own included, offers a partner when at least one
                    // of its ids is not listed as an issue in the candidate's entry. An empty row
                    // offers none, so once any row is empty every candidate is removed in that
                    // pass.
                    var hasIncompatibleAlternative = alternatives.Select(otherAlternative => new
                        {
                            otherAlternative, 
                            resultDict = CheckCrossCompatibilityInfo(new List<int>(otherAlternative) { testVersionId })
                        })
                        .Select(e => e.otherAlternative.Any(otherVersionId => !e.resultDict.ContainsKey(testVersionId) || !e.resultDict[testVersionId].Any(compatibilityInfo => compatibilityInfo.VersionId == otherVersionId && compatibilityInfo.Status != CompatibilityStatus.Compatible)))
                        .Any(hasCompatibleVersion => !hasCompatibleVersion);
                    if (hasIncompatibleAlternative)
                    {
                        if(!needUpdate)
                        {
                            needUpdate = true;
                        }

                        // Stepping the index back after RemoveAt makes the loop examine the item
                        // that moved into this slot.
                        alternative.RemoveAt(versionIdIndex);
                        versionIdIndex--;
                    }
                }
                updatedAlternatives.Insert(0, alternative);
            }

            // The ref parameter is rebound to a new outer list holding the same row objects.
            alternatives = new List<List<int>>(updatedAlternatives);

            updatedAlternatives.Clear();

            return needUpdate;
        }

        /// <summary>
        /// Find compatible choice
        /// </summary>
        /// <param name="alternatives">Compatible alternatives</param>
        /// <param name="choiceType">Choice type</param>
        /// <returns>Compatible choice</returns>
        private static List<CompatibilityInfo> FindCompatibleChoice(IReadOnlyList<List<int>> alternatives, CompatibilityChoiceType choiceType)
        {
            // Tries combinations, one candidate per row, like an odometer: every row starts at its
            // preferred first candidate and the last row varies fastest. The first combination
            // with no recorded issue is returned with all items marked Compatible. Example: rows
            // [[a,b],[c,d]] are tried as (a,c), (a,d), (b,c), (b,d). Tries can reach the product
            // of the row sizes, each failed one followed by Thread.Sleep(1).
            if (alternatives == null || alternatives.Count == 0 || alternatives.Any(alternative => alternative.Count == 0))
            {
                return null;
            }

            var compatibleChoices = new List<CompatibilityInfo>();
            
            var outputMessage = $"Start to find '{choiceType}' compatible choices";
            LogHelper.OutputLog(outputMessage);

            var currentIndexList = alternatives.Select(alternative => 0).ToList();

            do
            { 
                var versionIds = new List<int>();
                for(var i = 0; i < alternatives.Count; i++)
                {
                    var alternative = alternatives[i];
                    var index = currentIndexList[i];
                    var versionId = alternative[index];
                    
                    versionIds.Add(versionId);
                }

                // Without full data an empty result means no chosen id lists an issue with another
                // chosen id; HasCompatibilityIssue then also finds no non-Compatible item.
                if (!HasCompatibilityIssue(CheckCrossCompatibilityInfo(versionIds)))
                {
                    compatibleChoices.AddRange(versionIds.Select(versionId => new CompatibilityInfo
                    {
                        VersionId = versionId,
                        Status = CompatibilityStatus.Compatible
                    }));

                    outputMessage = $"Finish to find '{choiceType}' compatible choices. Compatible choices found";
                    LogHelper.OutputLog(outputMessage);

                    return compatibleChoices;
                }
                    
                // Sets currentIndexList to null after the last combination, which ends the loop.
                UpdateCurrentIndexList(alternatives, ref currentIndexList);

                Thread.Sleep(1);
            }
            while (currentIndexList != null);

            outputMessage = $"Finish to find '{choiceType}' compatible choices. No compatible choices found";
            LogHelper.OutputLog(outputMessage);

            return null;
        }

        /// <summary>
        /// Check whether contains compatibility issues
        /// </summary>
        /// <param name="dict">Dictionary</param>
        /// <param name="versionIds">Version ids</param>
        /// <returns>Check result</returns>
        private static bool HasCompatibilityIssue(Dictionary<int, List<CompatibilityInfo>> dict, ICollection<int> versionIds = null)
        {
            // With versionIds null, any non-Compatible item in any list counts as an issue; with
            // versionIds given, only items whose other version is in versionIds count. A null or
            // empty dictionary has no issue.
            if (dict == null || dict.Count == 0 || dict.Values.Count == 0)
            {
                return false;
            }

            return dict.Values.SelectMany(compatibilityInfos => compatibilityInfos)
                .Any(compatibilityInfo => versionIds == null
                    ? compatibilityInfo.Status != CompatibilityStatus.Compatible
                    : versionIds.Contains(compatibilityInfo.VersionId) &&
                        compatibilityInfo.Status != CompatibilityStatus.Compatible);
        }

        /// <summary>
        /// Update current index list
        /// </summary>
        /// <param name="alternatives">Alternatives</param>
        /// <param name="currentIndexList">Current index list</param>
        private static void UpdateCurrentIndexList(IReadOnlyList<List<int>> alternatives, ref List<int> currentIndexList)
        {
            // Advances the index list like a counter whose digits have the row sizes as bases,
            // carrying leftward from the last row, and sets the list to null after the final
            // combination. Example with row sizes [2,3]: [0,2] becomes [1,0], and [1,2] becomes
            // null. Empty or mismatched inputs leave the list unchanged.
            if (alternatives == null || alternatives.Count == 0 || currentIndexList == null ||
                currentIndexList.Count == 0 || alternatives.Count != currentIndexList.Count)
            {
                return;
            }

            for(var i = currentIndexList.Count - 1; i >= 0; i--)
            {
                var currentIndex = currentIndexList[i];
                if(currentIndex < alternatives[i].Count - 1)
                {
                    currentIndexList[i]++;
                    return;
                }

                currentIndexList[i] = 0;
                if(i == 0)
                {
                    currentIndexList = null;
                    return;
                }
            }
        }

        /// <summary>
        /// Get locked version ids
        /// </summary>
        /// <param name="compatibilityEntities">Compatibility entities</param>
        /// <returns>Locked version ids</returns>
        private static List<int> GetLockedVersionIds(IReadOnlyCollection<CompatibilityEntity> compatibilityEntities)
        {
            // Returns the distinct current version ids of locked entities in first-seen order, an
            // empty list when none is locked, or null for null or empty input.
            if (compatibilityEntities == null || compatibilityEntities.Count == 0)
            {
                return null;
            }

            var versionIds = new List<int>();

            foreach (var compatibilityEntity in compatibilityEntities)
            {
                if (compatibilityEntity.Locked && !versionIds.Contains(compatibilityEntity.CurrentVersionId))
                {
                    versionIds.Add(compatibilityEntity.CurrentVersionId);
                }
            }
            return versionIds;
        }

        /// <summary>
        /// Group compatibility entities
        /// </summary>
        /// <param name="compatibilityEntities">Compatibility entities</param>
        /// <returns>Grouped compatibility entities</returns>
        private static List<List<CompatibilityEntity>> GroupCompatibilityEntities(IReadOnlyCollection<CompatibilityEntity> compatibilityEntities)
        {
            // Puts the first entity in its own group, then tests each following entity's candidate
            // ids against each member's candidate ids. It joins the first group where the combined
            // ids show any recorded issue, and every later group that also shows one is merged
            // into it and removed. An entity linked to no group starts a new one. An issue between
            // two candidates of the same entity also counts.
            var list = new List<List<CompatibilityEntity>>();

            if (compatibilityEntities == null || compatibilityEntities.Count == 0)
            {
                return list;
            }

            foreach (var compatibilityEntity in compatibilityEntities)
            {
                if (list.Count == 0)
                {
                    list.Add(new List<CompatibilityEntity> { compatibilityEntity });
                }
                else
                {
                    // A locked entity is represented only by its current version, an unlocked one
                    // by all its selectable versions.
                    var versionIds = compatibilityEntity.Locked ? new List<int> { compatibilityEntity.CurrentVersionId } : compatibilityEntity.SelectableVersionIds;
                    
                    int index = -1;
                    var isCompatible = false;
                    for (var i = 0; i < list.Count; i++)
                    {
                        var entities = list[i];
                        // Copies are made so that the AddRange below leaves the members' own
                        // SelectableVersionIds unchanged.
                        var entityVersionIdsList = entities.Select(item => item.Locked ? new List<int> { item.CurrentVersionId } : new List<int>(item.SelectableVersionIds)).ToList();
                        foreach (var entityVersionIds in entityVersionIdsList)
                        {
                            entityVersionIds.AddRange(versionIds);
                            var resultDict = CheckCrossCompatibilityInfo(entityVersionIds);
                            // Without full data the result is empty when no issue exists, so a
                            // non-empty result links the entity to this group; isCompatible
                            // records that some linked group was found.
                            if (resultDict?.Count != 0)
                            {
                                isCompatible = true;
                                if (index == -1)
                                {
                                    index = i;
                                    entities.Add(compatibilityEntity);
                                    break;
                                }
                                else
                                {
                                    // Example: groups [A], [B], [C] and a new entity D linked to A
                                    // and C: D joins [A, D], then C's group is appended and
                                    // removed, leaving [A, D, C] and [B]. i is decremented because
                                    // the list shifted left.
                                    list[index].AddRange(entities);
                                    list.RemoveAt(i);
                                    i--;
                                    break;
                                }
                            }
                        }
                    }

                    if (!isCompatible)
                    {
                        list.Add(new List<CompatibilityEntity> { compatibilityEntity });
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Get filter info
        /// </summary>
        /// <param name="list">List</param>
        /// <param name="removeIndexes">Remove indexes</param>
        /// <returns>Filter info</returns>
        private static List<List<int>> GetFilterInfo(IReadOnlyList<List<int>> list, out List<int> removeIndexes)
        {
            // Groups rows holding the same ids, order aside, and returns one index list per kept
            // row, lowest index first; every other index of a group goes into removeIndexes.
            // Example: rows [[1,2],[3],[2,1]] give [[0,2],[1]] and removeIndexes [2]. The k-th
            // returned list belongs to the k-th row left after removal.
            var filterList = new List<List<int>>();
            removeIndexes = new List<int>();

            if (list == null || list.Count == 0)
            {
                return filterList;
            }

            for (var i = 0; i < list.Count; i++)
            {
                // A row already marked as a duplicate of an earlier row is skipped, so each group
                // is reported once, at its lowest index.
                if (!removeIndexes.Contains(i))
                {
                    var indexes = FindSameVersionIdsIndexes(list[i], list);
                    filterList.Add(indexes);

                    if (indexes.Count > 1)
                    {
                        foreach (var index in indexes)
                        {
                            if (index != i && !removeIndexes.Contains(index))
                            {
                                removeIndexes.Add(index);
                            }
                        }
                    }
                }
            }

            // Sorting then reversing gives descending order, which the callers' RemoveAt loops
            // need.
            removeIndexes.Sort();
            removeIndexes.Reverse();

            return filterList;
        }

        /// <summary>
        /// Find same version ids indexes
        /// </summary>
        /// <param name="baseVersionIds">Base version ids</param>
        /// <param name="list">List</param>
        /// <returns>Indexes</returns>
        private static List<int> FindSameVersionIdsIndexes(IReadOnlyCollection<int> baseVersionIds, IReadOnlyList<List<int>> list)
        {
            // Returns, in ascending order, the index of every row equal to baseVersionIds under
            // IsSameVersionIds, the base row's own index included when it is in the list.
            var indexes = new List<int>();
            
            if (list == null || list.Count == 0)
            {
                return indexes;
            }

            for(var i = 0; i < list.Count; i++)
            {
                if (IsSameVersionIds(baseVersionIds, list[i]))
                {
                    indexes.Add(i);
                }
            }

            return indexes;
        }

        /// <summary>
        /// Check whether base version ids and compare version ids are the same
        /// </summary>
        /// <param name="baseVersionIds">Base version ids</param>
        /// <param name="compareVersionIds">Compare version ids</param>
        /// <returns></returns>
        private static bool IsSameVersionIds(IReadOnlyCollection<int> baseVersionIds, IReadOnlyCollection<int> compareVersionIds)
        {
            // Compares sorted copies, so order is ignored but repeated ids matter: [1,2,2] differs
            // from [1,2]. Two nulls are equal; one null is not.
            if (baseVersionIds == null || compareVersionIds == null)
            {
                return baseVersionIds == null && compareVersionIds == null;
            }
            
            var list1 = new List<int>(baseVersionIds);
            var list2 = new List<int>(compareVersionIds);
            
            list1.Sort();
            list2.Sort();
            
            return list1.Count == list2.Count && !list1.Where((t, index) => t != list2[index]).Any();
        }

        /// <summary>
        /// Get alternative version ids for specified choice type
        /// </summary>
        /// <param name="compatibilityEntities">Compatibility entities</param>
        /// <param name="choiceType">Choice type</param>
        /// <returns></returns>
        private static List<List<int>> GetAlternativeVersionIds(IReadOnlyCollection<CompatibilityEntity> compatibilityEntities, CompatibilityChoiceType choiceType)
        {
            // Builds one candidate row per entity in input order. Unlocked entities take
            // SelectableVersionIds from index 0 up to a limit: the last index for Latest, the
            // current version's index otherwise, or the last index when the current version is
            // absent. Closest rows are reversed to start at that limit. Example: selectable
            // [10,20,30,40] with current 30 give Closest [30,20,10] and Latest [10,20,30,40]; with
            // current 99, Closest gives [40,30,20,10].
            var alternatives = new List<List<int>>();

            if (compatibilityEntities == null || compatibilityEntities.Count == 0)
            {
                return alternatives;
            }

            foreach (var compatibilityEntity in compatibilityEntities)
            {
                var alternative = new List<int>();
                if (compatibilityEntity.Locked)
                {
                    alternative.Add(compatibilityEntity.CurrentVersionId);
                }
                else
                {
                    var index = choiceType == CompatibilityChoiceType.Latest ? compatibilityEntity.SelectableVersionIds.Count - 1 : GetCurrentSelectedVersionIdIndex(compatibilityEntity);
                    if (index == -1)
                    {
                        index = compatibilityEntity.SelectableVersionIds.Count - 1;
                    }

                    for (var i = 0; i <= index; i++)
                    {
                        alternative.Add(compatibilityEntity.SelectableVersionIds[i]);
                    }

                    if (choiceType == CompatibilityChoiceType.Closest)
                    {
                        alternative.Reverse();
                    }
                }
                alternatives.Add(alternative);
            }

            return alternatives;
        }
    }
}
