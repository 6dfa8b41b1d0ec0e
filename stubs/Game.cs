// Stand-in for the game's miner, which the plugin patches, and the planet data that it mines: a
// plain miner's update of our own, not the game's code.
public enum EVeinType { None, Iron, Oil }

public enum EMinerType { Vein, Oil }

// What a miner is doing, as the game shows it.
public enum EWorkState { Idle, Running, NoPower, NoVeins, Full }

public struct VeinData
{
    public EVeinType type;
    public int amount;
    public int groupIndex;
    public int productId;
}

public class PlanetData
{
    // The planet's total of each vein type.
    public long[] veinAmounts = new long[3];
    public VeinGroup[] veinGroups;

    public struct VeinGroup
    {
        public EVeinType type;
        public int count;
        public long amount;
    }
}

public class PlanetFactory
{
    public PlanetFactory(PlanetData planet)
    {
        this.planet = planet;
    }

    public PlanetData planet { get; }
    // Products made, by product id, for the game's statistics.
    public int[] productRegister = new int[16];
}

public class MinerComponent
{
    public const float workingPower = 0.1f;
    public const int productCapacity = 50;
    // A seep of this amount pumps at full speed; below it the rate follows the amount.
    public const int fullSeepAmount = 10000;
    // A seep never runs dry: at this amount it keeps its rate and falls no more.
    public const int minSeepAmount = 1000;
    // Raised by research for every miner.
    public static float miningSpeedScale = 1f;
    public EMinerType type;
    // The player can switch a miner off.
    public bool enabled = true;
    // Indexes into the vein pool; the first veinCount are mined in turn.
    public int[] veins;
    public int veinCount;
    public int currentVeinIndex;
    public int speed = 10000;
    public int period = 600000;
    public int time;
    public int productId;
    public int productCount;
    public long totalVeinAmount;
    public int minimumVeinAmount;
    public EWorkState workstate;

    // Called each tick. The miner gains time from its power and speed; each full period it mines
    // one unit from its current vein, or pumps one from its seep, into its products.
    public void InternalUpdate(PlanetFactory factory, VeinData[] veinPool, float power)
    {
        if (!enabled)
        {
            workstate = EWorkState.Idle;
            return;
        }
        // Below working power the miner stops; above it, its speed follows the power.
        if (power < workingPower)
        {
            workstate = EWorkState.NoPower;
            return;
        }
        if (veinCount == 0)
        {
            workstate = EWorkState.NoVeins;
            return;
        }
        float speedScale = (power < 1f ? power : 1f) * miningSpeedScale;
        if (type == EMinerType.Vein)
        {
            int i = veins[currentVeinIndex];
            // A vein used up, by this miner or another, leaves the list when its turn comes.
            while (veinPool[i].amount <= 0)
            {
                veinCount--;
                for (int j = currentVeinIndex; j < veinCount; j++)
                {
                    veins[j] = veins[j + 1];
                }
                if (veinCount == 0)
                {
                    time = 0;
                    workstate = EWorkState.NoVeins;
                    return;
                }
                if (currentVeinIndex >= veinCount)
                {
                    currentVeinIndex = 0;
                }
                i = veins[currentVeinIndex];
            }
            // What is left in its veins, and the lowest, which the game shows as a warning.
            totalVeinAmount = 0;
            minimumVeinAmount = int.MaxValue;
            for (int k = 0; k < veinCount; k++)
            {
                totalVeinAmount += veinPool[veins[k]].amount;
                if (veinPool[veins[k]].amount < minimumVeinAmount)
                {
                    minimumVeinAmount = veinPool[veins[k]].amount;
                }
            }
            // The more veins the miner covers, the faster it mines them in turn.
            if (time < period)
            {
                time += (int)(speed * speedScale * veinCount);
            }
            if (time < period)
            {
                workstate = EWorkState.Running;
                return;
            }
            // It holds one kind of product: holding another kind than this vein's, it passes to
            // the next vein of its kind, or with none waits, as when full.
            int product = veinPool[i].productId;
            if (productCount > 0 && product != productId)
            {
                for (int n = 1; n < veinCount; n++)
                {
                    int next = (currentVeinIndex + n) % veinCount;
                    if (veinPool[veins[next]].productId == productId && veinPool[veins[next]].amount > 0)
                    {
                        currentVeinIndex = next;
                        workstate = EWorkState.Running;
                        return;
                    }
                }
                workstate = EWorkState.Full;
                return;
            }
            if (productCount >= productCapacity)
            {
                workstate = EWorkState.Full;
                return;
            }
            time -= period;
            productId = product;
            productCount++;
            factory.productRegister[product]++;
            veinPool[i].amount -= 1;
            factory.planet.veinAmounts[(int)veinPool[i].type] -= 1L;
            factory.planet.veinGroups[veinPool[i].groupIndex].amount -= 1L;
            // The last unit takes the vein off the planet and its group, and an empty group too.
            if (veinPool[i].amount == 0)
            {
                int group = veinPool[i].groupIndex;
                factory.planet.veinGroups[group].count--;
                if (factory.planet.veinGroups[group].count == 0)
                {
                    factory.planet.veinGroups[group].type = EVeinType.None;
                }
                veinPool[i].type = EVeinType.None;
            }
            // Round robin: each period mines the next vein.
            currentVeinIndex = (currentVeinIndex + 1) % veinCount;
            workstate = EWorkState.Running;
        }
        else
        {
            int seep = veins[0];
            totalVeinAmount = minimumVeinAmount = veinPool[seep].amount;
            // The pump slows as the seep runs low, down to a floor.
            float rate = (float)veinPool[seep].amount / fullSeepAmount;
            if (rate < (float)minSeepAmount / fullSeepAmount)
            {
                rate = (float)minSeepAmount / fullSeepAmount;
            }
            else if (rate > 1f)
            {
                rate = 1f;
            }
            if (time < period)
            {
                time += (int)(speed * speedScale * rate);
            }
            if (time < period)
            {
                workstate = EWorkState.Running;
                return;
            }
            if (productCount >= productCapacity)
            {
                workstate = EWorkState.Full;
                return;
            }
            time -= period;
            productId = veinPool[seep].productId;
            productCount++;
            factory.productRegister[productId]++;
            if (veinPool[seep].amount > minSeepAmount)
            {
                veinPool[seep].amount -= 1;
                factory.planet.veinAmounts[(int)veinPool[seep].type] -= 1L;
                factory.planet.veinGroups[veinPool[seep].groupIndex].amount -= 1L;
            }
            workstate = EWorkState.Running;
        }
    }
}
