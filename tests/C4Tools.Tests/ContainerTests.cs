using System;
using System.Collections.Generic;
using Connectivity.Library.Common.ContentCenter.Objects;
using Xunit;

public unsafe class StringSetTests
{
    /// <summary>
    /// Allocates a zeroed node whose links all point at head, so it starts as a leaf, and copies in
    /// the string that Native.Str builds.
    /// </summary>
    private static StringTreeTraits._Node* Node(StringTreeTraits._Node* head, string text)
    {
        var node = (StringTreeTraits._Node*)Module1.@new((uint)sizeof(StringTreeTraits._Node));
        node->_Left = node->_Parent = node->_Right = head;
        *(NativeBlock*)&node->_Myval = *Native.Str(text);
        return node;
    }

    /// <summary>
    /// The set { "a", "b", "c" } with "b" at the root.
    /// </summary>
    private static StringTreeSet* NewSet()
    {
        // The head is created with null links, then marked nil and linked below.
        var head = Node(null, "");
        head->_Isnil = 1;
        StringTreeTraits._Node* a = Node(head, "a"), b = Node(head, "b"), c = Node(head, "c");
        // The head's links follow the tree's rule: left is the leftmost node, right the rightmost,
        // and parent the root.
        b->_Left = head->_Left = a;
        b->_Right = head->_Right = c;
        a->_Parent = c->_Parent = b;
        b->_Color = 1;
        head->_Parent = b;
        var set = (StringTreeSet*)Module1.@new((uint)sizeof(StringTreeSet));
        set->_Myhead = head;
        return set;
    }

    /// <summary>
    /// Reads the node under the iterator and then its string, both through the helpers under test.
    /// </summary>
    private static string Value(StringTreeSet.iterator* iterator)
    {
        return Native.Text(Module1.GetStringNodeValue(Module1.GetStringIteratorNode((StringTreeSet.const_iterator*)iterator)));
    }

    [Fact]
    public void IteratorsWalkTheSetBothWays()
    {
        var set = NewSet();
        var iterators = (StringTreeSet.iterator*)Module1.@new((uint)sizeof(StringTreeSet.iterator) * 3);
        // The iterator starts on the head: the first retreat yields the rightmost "c", just as
        // DecrementStringIterator steps from the head.
        Module1.GetStringTreeBegin(set, iterators);
        var walk = new List<string>();
        for (var i = 0; i < 3; i++)
        {
            walk.Add(Value(Module1.RetreatStringIterator(iterators)));
        }
        for (var i = 0; i < 2; i++)
        {
            walk.Add(Value(Module1.AdvanceStringIterator(iterators)));
        }

        Assert.Equal(new[] { "c", "b", "a", "b", "c" }, walk);
        // From "c" the successor is the head again, which then equals a fresh begin iterator.
        Module1.AdvanceStringIterator(iterators);
        Module1.GetStringTreeBegin(set, iterators + 1);
        Assert.True(Module1.StringTreeIteratorEquals((StringTreeSet.const_iterator*)iterators, (StringTreeSet.const_iterator*)(iterators + 1)));
        // Stepping forward from the head is an invalid parameter and surfaces as
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => Module1.AdvanceStringIterator(iterators));
        Module1.GetStringTreeBegin(NewSet(), iterators + 2);
        // Iterators of two different sets cannot be compared; the string and wide comparisons both
        // throw.
        Assert.Throws<ArgumentException>(() => Module1.StringTreeIteratorEquals((StringTreeSet.const_iterator*)iterators, (StringTreeSet.const_iterator*)(iterators + 2)));
        Assert.Throws<ArgumentException>(() => Module1.WideTreeIteratorEquals((WideTreeSet.const_iterator*)iterators, (WideTreeSet.const_iterator*)(iterators + 2)));
    }

    [Fact]
    public void NodesAreReadComparedAndFreed()
    {
        var set = NewSet();
        var head = set->_Myhead;
        // The head slot reads as the root "b", whose children are the head's leftmost and
        // rightmost nodes.
        var root = *Module1.GetStringTreeHeadSlot(set);
        Assert.True(*Module1.GetStringNodeLeftPtr(root) == head->_Left && *Module1.GetStringNodeRightPtr(root) == head->_Right);
        Assert.True(*Module1.GetStringNodeParentPtr(root) == head && *Module1.GetStringNodeIsNilPtr(head) == 1 && *Module1.GetStringNodeColorPtr(root) == 1);
        // CompareStringLess is a strict less-than with a null first argument: "a" < "b" holds,
        // while "b" < "b" and "c" < "b" do not.
        Assert.True(Module1.CompareStringLess(null, Module1.GetStringNodeValue(head->_Left), Module1.GetStringHolderValue((StringHolder*)&root->_Myval)));
        Assert.False(Module1.CompareStringLess(null, Module1.GetStringNodeValue(root), Module1.GetStringStorageValue(&root->_Myval)));
        Assert.False(Module1.CompareStringLess(null, Module1.GetStringNodeValue(head->_Right), Module1.GetStringNodeValue(root)));

        // Destroying the storage frees the characters and leaves the pointer null.
        Module1.DestroyStringStorage(&root->_Myval);
        Assert.True(root->_Myval.m_pszData == null);
        // The heap hands a freed block out again first, so reuse shows that it was freed.
        Module1.DeallocateStringNode(null, root, 1);
        Assert.True(Module1.@new((uint)sizeof(StringTreeTraits._Node)) == root);
    }

    [Fact]
    public void WideSetsWalkAndAreDestroyed()
    {
        // The wide set has the string set's layout, so the same hand-built tree serves it.
        var set = (WideTreeSet*)NewSet();
        var iterators = (WideTreeSet.iterator*)Module1.@new((uint)sizeof(WideTreeSet.iterator) * 2);
        Module1.GetWideTreeBegin(set, iterators);
        Module1.GetWideTreeBegin(set, iterators + 1);
        // From the head two retreats reach "b", and one advance returns to "c", which is not yet
        // the head.
        Module1.RetreatWideIterator(iterators);
        Module1.RetreatWideIterator(iterators);
        Module1.AdvanceWideIterator(iterators);
        Assert.Equal("c", Native.Text(Module1.GetWideNodeValue(Module1.GetWideIteratorNode((WideTreeSet.const_iterator*)iterators))));
        Assert.False(Module1.WideTreeIteratorEquals((WideTreeSet.const_iterator*)iterators, (WideTreeSet.const_iterator*)(iterators + 1)));
        // One more advance from "c" reaches the head, where the second begin iterator still sits.
        Module1.AdvanceWideIterator(iterators);
        Assert.True(Module1.WideTreeIteratorEquals((WideTreeSet.const_iterator*)iterators, (WideTreeSet.const_iterator*)(iterators + 1)));

        var head = set->_Myhead;
        var root = *Module1.GetWideTreeHeadSlot(set);
        var leftmost = *Module1.GetWideNodeLeftPtr(head);
        var leftmostValue = leftmost->_Myval.m_pszData;
        Assert.True(*Module1.GetWideNodeRightPtr(root) == head->_Right && *Module1.GetWideNodeParentPtr(root) == head);
        Assert.True(*Module1.GetWideNodeIsNilPtr(head) == 1 && *Module1.GetWideNodeColorPtr(root) == 1);
        // Only the head's value is destroyed here; the head node itself is deallocated separately
        // afterwards.
        Module1.DestroyWideNodeValue(null, head);
        Assert.True(head->_Myval.m_pszData == null);
        // Frees the root's subtree but not the head.
        Module1.DestroyWideTreeSubtree(set, root);
        // The heap hands a freed block out again first: the leftmost node and its string go last.
        Assert.True(Module1.@new((uint)sizeof(WideTreeTraits._Node)) == leftmost && Module1.@new(4) == leftmostValue);
        Module1.DeallocateWideNode(null, head, 1);
        // The head's block comes back first, so DeallocateWideNode freed it.
        Assert.True(Module1.@new((uint)sizeof(WideTreeTraits._Node)) == head);
    }
}

public unsafe class VectorAndSlotTests
{
    /// <summary>
    /// A 16-byte vector of the 4-byte elements 1..count.
    /// </summary>
    private static int* Vector(int count)
    {
        // The storage pointer is kept in an int slot, which is possible because heap blocks lie
        // below 2 GB; a count of 0 still gets a block, so first equals last.
        var vector = (int*)Module1.@new(16);
        var storage = (int*)Module1.@new((uint)count * 4);
        for (var i = 0; i < count; i++)
        {
            storage[i] = i + 1;
        }
        vector[1] = (int)storage;
        vector[2] = vector[3] = (int)(storage + count);
        return vector;
    }

    [Fact]
    public void VectorsIterateAndCheckTheirRange()
    {
        var vector = Vector(4);
        var ep = (VectorEp*)vector;
        var iterators = (int*)Module1.@new(32);
        // Each iterator is two ints, the container and then the element; begin holds first and end
        // holds last.
        Module1.VectorBeginIterator(ep, (std.VectorEpIterator*)iterators);
        Module1.VectorEndIterator(ep, (std.VectorEpIterator*)(iterators + 2));
        Module1.FbBeginIterator((VectorFb*)vector, (std.VectorFbIterator*)(iterators + 4));
        Module1.FbEndIterator((VectorFb*)vector, (std.VectorFbIterator*)(iterators + 6));
        var expected = new[] { (int)vector, vector[1], (int)vector, vector[2] };
        Assert.Equal(expected, new[] { iterators[0], iterators[1], iterators[2], iterators[3] });
        Assert.Equal(expected, new[] { iterators[4], iterators[5], iterators[6], iterators[7] });
        // Index 3 is the last of four elements, whose value is 4; index 4 is past last and throws.
        Assert.Equal(4, *Module1.GetElementPointer(ep, 3));
        Assert.Throws<ArgumentException>(() => Module1.GetElementPointer(ep, 4));
        // The count is (last - first) / 4, so 16 bytes gives 4.
        Assert.Equal(4u, Module1.GetElCount((PointerEl*)vector));
        Module1.InitFbIteratorState((std.VectorFbIterator*)iterators);
        Assert.Equal(0, iterators[0] | iterators[1]);

        // Moving last 4 bytes before first makes the range invalid, so every begin and end maker
        // throws.
        vector[2] = vector[1] - 4;
        Assert.Throws<ArgumentException>(() => Module1.VectorBeginIterator(ep, (std.VectorEpIterator*)iterators));
        Assert.Throws<ArgumentException>(() => Module1.VectorEndIterator(ep, (std.VectorEpIterator*)iterators));
        Assert.Throws<ArgumentException>(() => Module1.FbBeginIterator((VectorFb*)vector, (std.VectorFbIterator*)iterators));
        Assert.Throws<ArgumentException>(() => Module1.FbEndIterator((VectorFb*)vector, (std.VectorFbIterator*)iterators));

        // After the free, first and last are zero, so the count is 0 and even index 0 is out of
        // range.
        Module1.FreeVectorStorage(ep);
        Assert.Equal(0u, Module1.GetElCount((PointerEl*)vector));
        Assert.Throws<ArgumentException>(() => Module1.GetElementPointer(ep, 0));
        // An empty vector has first equal to last, which the iterator makers accept.
        var empty = Vector(0);
        Module1.VectorBeginIterator((VectorEp*)empty, (std.VectorEpIterator*)iterators);
        Module1.VectorEndIterator((VectorEp*)empty, (std.VectorEpIterator*)iterators);
        Module1.FbBeginIterator((VectorFb*)empty, (std.VectorFbIterator*)iterators);
        Module1.FbEndIterator((VectorFb*)empty, (std.VectorFbIterator*)iterators);

        // The last two only reset the slots; the others free the storage, which the heap hands
        // out again first.
        Action<IntPtr>[] clears =
        {
            v => Module1.FreeVectorStorage((VectorEp*)v), v => Module1.ClearFbState((VectorFb*)v), v => Module1.FreeElBuffer((PointerEl*)v),
            v => Module1.ClearEyState((HandleVectorEy*)v), v => Module1.InitVectorState((VectorEp*)v), v => Module1.InitFbState((VectorFb*)v),
        };
        foreach (var clear in clears)
        {
            // Element 0 holds a live handle and element 1 is zero, so a clear that frees handles
            // meets both cases.
            var other = Vector(2);
            var storage = other[1];
            ((int*)storage)[0] = Native.Handle("x");
            ((int*)storage)[1] = 0;
            clear((IntPtr)other);
            Assert.Equal(new[] { 0, 0, 0 }, new[] { other[1], other[2], other[3] });
            // Eight bytes plus the 8-byte header fall in the 16-byte class, the same class as
            // @new(8), so a freed storage block is exactly what @new(8) returns.
            Assert.Equal(clear == clears[4] || clear == clears[5], (int)Module1.@new(8) != storage);
        }
    }

    [Fact]
    public void TreeIteratorsCompareAsWritten()
    {
        // Three TreeSetDr nodes with 4-byte slots (left, parent, right, value, color, isnil): a head
        // and two nodes, 1 at the root and 2 on its right.
        var nodes = (int*)Module1.@new(72);
        // Each node is 24 bytes (six ints), so the three nodes start 6 ints apart.
        int head = (int)nodes, one = (int)(nodes + 6), two = (int)(nodes + 12);
        *(byte*)(head + 17) = 1;
        // Head: left and parent are "one", right is "two". Node "one" has the head as left child
        // and parent and "two" as right child. Node "two" has the head for both children and "one"
        // as parent.
        nodes[0] = nodes[1] = one;
        nodes[2] = two;
        nodes[6] = nodes[7] = head;
        nodes[8] = two;
        nodes[12] = nodes[14] = head;
        nodes[13] = one;
        // The set keeps "one" in its +4 slot.
        var set = (int*)Module1.@new(12);
        set[1] = one;
        var iterators = (int*)Module1.@new(64);

        // The begin iterator pairs the set with "one".
        Module1.MakeDrBeginIterator((TreeSetDr*)set, (TreeSetDr.iterator*)iterators);
        Assert.Equal(new[] { (int)set, one }, new[] { iterators[0], iterators[1] });
        // From "one" the right child "two" has a nil left, so the successor is "two"; from "two"
        // the right is nil, the climb passes "one", whose right child it is, and stops at the
        // head.
        Assert.Equal(two, *((int*)Module1.AdvanceDrIterator((TreeSetDr.iterator*)iterators) + 1));
        Assert.Equal(head, *((int*)Module1.AdvanceDrIterator((TreeSetDr.iterator*)iterators) + 1));
        // Advancing from the head throws; from here on this iterator differs from a fresh begin
        // iterator.
        Assert.Throws<ArgumentException>(() => Module1.AdvanceDrIterator((TreeSetDr.iterator*)iterators));

        // All five begin makers write the same (set, "one") pair.
        Module1.MakeBeginIterator((TreeHeadDx*)set, (TreeHeadDx.iterator*)(iterators + 2));
        Module1.MakeDsBeginIterator((SetDs*)set, (SetDs.iterator*)(iterators + 4));
        Module1.MakeDtBeginIterator((SetDt*)set, (SetDt.iterator*)(iterators + 6));
        Module1.MakeDuBeginIterator((SetDu*)set, (SetDu.iterator*)(iterators + 8));
        Module1.MakeDwBeginIterator((SetDw*)set, (SetDw.iterator*)(iterators + 10));
        for (var i = 2; i < 12; i += 2)
        {
            Assert.Equal(new[] { (int)set, one }, new[] { iterators[i], iterators[i + 1] });
        }

        // Dx, Dz and fc return inequality; Dr and Du return equality.
        Func<IntPtr, IntPtr, bool>[] compares =
        {
            (l, r) => Module1.ConstIteratorEquals((TreeHeadDx.const_iterator*)l, (TreeHeadDx.const_iterator*)r),
            (l, r) => Module1.DzConstIteratorEquals((TreeSetDz.const_iterator*)l, (TreeSetDz.const_iterator*)r),
            (l, r) => Module1.FcIteratorEquals((std.fc*)l, (std.fc*)r),
            (l, r) => !Module1.DrConstIteratorEquals((TreeSetDr.const_iterator*)l, (TreeSetDr.const_iterator*)r),
            (l, r) => !Module1.DuConstIteratorEquals((SetDu.const_iterator*)l, (SetDu.const_iterator*)r),
        };
        // Holds the same node as begin but a different container pointer.
        iterators[12] = (int)set + 1;
        iterators[13] = one;
        foreach (var differ in compares)
        {
            Assert.False(differ((IntPtr)(iterators + 2), (IntPtr)(iterators + 4)));
            Assert.True(differ((IntPtr)(iterators + 2), (IntPtr)iterators));
            // Comparing iterators of different containers throws.
            Assert.Throws<ArgumentException>(() => differ((IntPtr)(iterators + 2), (IntPtr)(iterators + 12)));
            // The pair at 14 and 15 is never written and so stays zero; with no container,
            // comparing it even with itself throws.
            Assert.Throws<ArgumentException>(() => differ((IntPtr)(iterators + 14), (IntPtr)(iterators + 14)));
        }
    }

    [Fact]
    public void SlotsHoldGCHandles()
    {
        var slot = (IntPtrSlot*)Module1.@new(4);
        // A freshly allocated handle has a null target.
        Module1.AllocStringHandle(slot);
        Assert.Null(Module1.GetStringHandleValue(slot));
        // SetStringHandleValue returns the slot it was given, so the read goes through the same
        // handle.
        Assert.Equal("v", Module1.GetStringHandleValue(Module1.SetStringHandleValue(slot, "v")));
        // Freeing the handle zeroes the slot.
        Module1.FreeStringHandle(slot);
        Assert.Equal(0, *(int*)slot);

        *(int*)slot = Native.Handle(new SignInUtil("u"));
        // The sign-in object is read back through its handle, and its security context carries the
        // user name it was built with.
        Assert.Equal("u", Module1.GetSignInUtil((SignInHandle*)slot).GetSecurityContext().UserName);
        Module1.FreeSignInHandle((SignInHandle*)slot);
        Assert.Equal(0, *(int*)slot);
        *(int*)slot = Native.Handle(1);
        // FreeGenericHandle releases a handle whatever its target, here a boxed int, and zeroes
        // the slot.
        Module1.FreeGenericHandle((GenericHandle*)slot);
        Assert.Equal(0, *(int*)slot);

        var values = (NativeBlock*)Module1.@new(24);
        values[0] = *Native.Str("a");
        values[1] = *Native.Str("d");
        values[2] = *Native.Str("f");
        // Each clear frees its string and nulls the pointer.
        Module1.ClearFaState((NodeValueFa*)values);
        Module1.ClearFdState((NodeValueFd*)(values + 1));
        Module1.ClearFfState((NodeValueFf*)(values + 2));
        Assert.True(values[0].m_pszData == null && values[1].m_pszData == null && values[2].m_pszData == null);
        // CastNodeHandle returns the same address, typed as a pointer to a node pointer.
        Assert.True(Module1.CastNodeHandle((std.fk._Node*)values) == (std.fk._Node**)values);
    }
}
