/*
 * Evaluates formulas as a tree of nodes: every node's Eval returns a double, and parent nodes get
 * their result by calling Eval on their children, so evaluating the root walks the whole tree
 * depth-first.
 */
namespace DravaTor
{
  internal abstract class CNode
  {
    #region "Virtuals"
    /// <summary>
    /// Evaluates the current formula
    /// </summary>
    /// <returns>Returns values of formula</returns>
    public abstract double Eval();
    #endregion
    #region "Constructors"
    protected CNode()
		{
    }
    #endregion
  }
  /// <summary>
  /// Base for nodes with one operand, held in Child.
  /// </summary>
  internal abstract class CUNode : CNode
  {
    #region "Members"
    protected CNode Child;
    #endregion
    #region "Constructors"
    public CUNode()
		{
    }
    
    public CUNode(CNode Chld)
		{
      Child = Chld;
    }
    #endregion
  }
  /// <summary>
  /// Base for nodes with two operands, which subclasses combine in Eval.
  /// </summary>
  internal abstract class CBNode : CNode
  {
    #region "Members"
    protected CNode Left;
    protected CNode Right;
    protected string Text;
    protected bool Negative;
    protected System.NETGeniumDictionary Dictionary;
    #endregion
    #region "Constructors"
    public CBNode()
		{
    }
    
    public CBNode(CNode L, CNode R, string text, System.NETGeniumDictionary dictionary)
		{
      Left = L;
      Right = R;
      Text = text;
      Dictionary = dictionary;
    }
    #endregion        
  }
  internal class CUMinNode : CUNode
  {
    public CUMinNode(CNode Chld)
		{
      Child = Chld;
    }

    /// <summary>
    /// A child that evaluates to 3 gives -3.
    /// </summary>
    public override double Eval()
 		{ // -v
      return -Child.Eval();  
    }
  }
  internal class CAddNode : CBNode
  {
    /// <summary>
    /// Sets only the operands, so Text and Dictionary stay null.
    /// </summary>
    public CAddNode(CNode L, CNode R)
		{
      Left = L;
      Right = R;
    }

    /// <summary>
    /// Left is evaluated before Right; children 2 and 5 give 7.
    /// </summary>
    public override double Eval()
    {
      return Left.Eval() + Right.Eval();
    }  
  }
}
