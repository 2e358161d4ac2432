using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class FirepowerIncentiveTests : EngineTest
{
    static FPIncentive Cannon(float yaw)
    {
        var provider = ScriptableObject.CreateInstance<FPIPairedCannonProvider>();
        JsonUtility.FromJsonOverwrite("{\"value\":1200,\"localForward\":{\"x\":1,\"y\":0,\"z\":0},\"tag\":\"broadside\"}", provider);
        return provider.GetIncentive(Quaternion.Euler(0, yaw, 0));
    }

    [Fact]
    public void OpposedCannonsPairOnceAndSidewaysOnlyCount()
    {
        var a = Cannon(0); var b = Cannon(180); var c = Cannon(180); var fore = Cannon(90);
        var data = new FPIncentive.IncentiveData { incentives = new List<FPIncentive> { a, b, c, fore } };
        Assert.Equal(1200, a.GetIncentiveValue(data));
        Assert.Equal(1200, b.GetIncentiveValue(data));
        Assert.Equal(0, c.GetIncentiveValue(data));
        Assert.Equal(0, fore.GetIncentiveValue(data));
        a.Reset();
        Assert.Equal(1200, c.GetIncentiveValue(data));
    }
}
