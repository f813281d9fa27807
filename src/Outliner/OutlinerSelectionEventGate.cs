namespace ObjectManager.Outliner;

/// <summary>
/// Tracks programmatic writes that may legitimately cause Rhino's tree selection
/// control notification to arrive after this code has returned.  Object selection is
/// no longer represented by a durable bridge flag; Rhino document events drain while
/// the guard is active and then reconcile the document's current selected set.
/// </summary>
internal sealed class OutlinerSelectionEventGate
{
    /// <summary>
    /// Generations let a late completion from an earlier or cancelled write be ignored.
    /// </summary>
    private int _treeWriteGeneration;
    private int _expansionGeneration;

    public bool TreeWritePending { get; private set; }
    public bool ExpansionPending { get; private set; }
    public bool SuppressTreeSelection => TreeWritePending || ExpansionPending;

    public int BeginTreeWrite()
    {
        TreeWritePending = true;
        return ++_treeWriteGeneration;
    }

    /// <summary>
    /// Returns false for a generation that is no longer current, so only the latest write clears
    /// the pending flag.
    /// </summary>
    public bool CompleteTreeWrite(int generation)
    {
        if (!TreeWritePending || generation != _treeWriteGeneration)
        {
            return false;
        }
        TreeWritePending = false;
        return true;
    }

    /// <summary>
    /// User input cancels both kinds of pending write, so their later completions are ignored and
    /// user selection is not suppressed.
    /// </summary>
    public void BeginUserInput()
    {
        CancelTreeWrite();
        CancelExpansion();
    }

    public int BeginExpansion()
    {
        ExpansionPending = true;
        return ++_expansionGeneration;
    }

    public bool CompleteExpansion(int generation)
    {
        if (!ExpansionPending || generation != _expansionGeneration)
        {
            return false;
        }
        ExpansionPending = false;
        return true;
    }

    public void CancelTreeWrite()
    {
        // Bumping the generation makes any outstanding token stale even while nothing is pending.
        _treeWriteGeneration++;
        TreeWritePending = false;
    }

    public void CancelExpansion()
    {
        _expansionGeneration++;
        ExpansionPending = false;
    }

    public void CancelAll()
    {
        CancelTreeWrite();
        CancelExpansion();
    }
}
