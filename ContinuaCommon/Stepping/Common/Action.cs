namespace Continua.Stepping.Common
{
    /// <summary>
    /// One action of a stage. A stage's actions form a chain through Next, in the order they run.
    /// </summary>
    public abstract class Action
    {
        public string Name { get; set; }
        public Action Next { get; set; }
    }
}
