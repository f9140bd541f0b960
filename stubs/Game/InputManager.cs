// Stand-in for the game (Assembly-CSharp): the input manager that hands out the gameplay and UI input sources.
using Unify.Input;

public static class InputManager
{
    public static RewiredGameplayInputSource Gameplay = new RewiredGameplayInputSource();
    public static RewiredUIInputSource UI = new RewiredUIInputSource();
}
