// 替身：代替游戏本体（全局命名空间的游戏类），只有插件与示例用到的成员，没有游戏逻辑。
using System.Runtime.CompilerServices;
using UnityEngine;

public class ValuableObject : MonoBehaviour
{
    public float dollarValue;
}

public class PhysGrabObject : MonoBehaviour
{
    // 参数名 player 供 Harmony 按名匹配；禁止内联以便打补丁
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabStarted(PhysGrabber player) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabEnded(PhysGrabber player) { }
}

public class PhysGrabber : MonoBehaviour { }

public class PunManager : MonoBehaviour { }

public class Level : Object { }

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
    private void Awake() { instance = this; }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main, Win }
    public static GameDirector instance;
    public gameState currentState;
    private void Awake() { instance = this; }
}

public static class SemiFunc
{
    /// <summary>没有关卡在运行时视为菜单</summary>
    public static bool MenuLevel() { return RunManager.instance == null || RunManager.instance.levelCurrent == null; }
}
