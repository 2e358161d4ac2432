// Stand-in for UnityEngine.ParticleSystemJobs and Unity.Jobs.JobHandle: particle jobs run at once on the system's particles (Airmen build without Unity).
namespace Unity.Jobs
{
    public struct JobHandle { }
}

namespace UnityEngine.ParticleSystemJobs
{
    using Unity.Jobs;

    public interface IJobParticleSystem { void Execute(ParticleSystemJobData jobData); }

    public struct ParticleSystemNativeArray3
    {
        internal ParticleSystem ps;
        public Vector3 this[int index]
        {
            get => ps.particles[index].position;
            set { var p = ps.particles[index]; p.position = value; ps.particles[index] = p; }
        }
    }

    public struct ParticleSystemJobData
    {
        internal ParticleSystem ps;
        public int count => ps.particles.Count;
        public ParticleSystemNativeArray3 positions => new ParticleSystemNativeArray3 { ps = ps };
    }

    public static class IJobParticleSystemExtensions
    {
        public static JobHandle Schedule<T>(this T job, ParticleSystem ps, JobHandle dependsOn = default) where T : struct, IJobParticleSystem
        {
            ps.Simulate();
            job.Execute(new ParticleSystemJobData { ps = ps });
            return default;
        }
    }
}
