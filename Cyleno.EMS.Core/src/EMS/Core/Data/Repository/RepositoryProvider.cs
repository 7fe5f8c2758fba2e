/*
 * Chooses which repository handles a given entity. The constructor registers one repository of
 * each kind over the shared context. GetRepositoryFor scans them in that order and returns the
 * first whose object type the entity can be cast to. It remembers that choice per runtime type, so
 * later entities of the same type skip the scan.
 */
using System;
using System.Collections.Generic;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Common.Reflection;

namespace Cyleno.EMS.Core.Data.Repository
{
    public class RepositoryProvider
    {
        private readonly List<RepositoryAvailabilityUnit> m_knownRepositories = new List<RepositoryAvailabilityUnit>();
        
        public RepositoryProvider(IDbContext context)
        {

            // Order matters: when an entity fits several repositories' object types, the earlier
            // registration wins.
            KnownRepositories.Add(new TargetRepository(context));
            KnownRepositories.Add(new TopologyRepository(context));
            KnownRepositories.Add(new TopologyAttributeRepository(context));
            KnownRepositories.Add(new ConnectionSettingsRepository(context));
            KnownRepositories.Add(new CollectorSettingRepository(context));
            KnownRepositories.Add(new CollectorRepository(context));
            KnownRepositories.Add(new MonitoringGroupRepository(context));
            KnownRepositories.Add(new CollectionSettingRepository(context));
            KnownRepositories.Add(new EMSettingRepository(context));

            m_cache = new Dictionary<Type, RepositoryAvailabilityUnit>();
        }

        private Dictionary<Type, RepositoryAvailabilityUnit> m_cache;

        public RepositoryAvailabilityUnit GetRepositoryFor(IDataEntity entity)
        {
            RepositoryAvailabilityUnit result;
            // The key is the runtime type, so two different subclasses are each scanned once and
            // may map to different repositories.
            if (!m_cache.TryGetValue(entity.GetType(), out result))
            {
                foreach (var repository in KnownRepositories)
                {
                    if (entity.CanCast().To(repository.GetRepositoryObjectsType()))
                    {
                        m_cache.Add(entity.GetType(), repository);  // should be cached once
                        return repository;
                    }
                }
                // No registered repository accepts the entity; nothing is cached, so every later
                // call with this type scans again and throws again.
                throw new ArgumentException("entity");
            }
            return result;
        }

        private List<RepositoryAvailabilityUnit> KnownRepositories
        {
            get { return m_knownRepositories; }
        }
    }
}
