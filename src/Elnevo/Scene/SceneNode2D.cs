/*
 * Defines a node of a 2D scene tree, holding a local position and rotation relative to its parent,
 * a list of children, visibility flags and a local bounding box. World position, rotation and
 * bounds are not stored; they are recomputed on every read by walking up the parent chain.
 * LocalAABB also walks down the whole subtree on every read. Drawing starts at a node and recurses
 * only into children whose InView flag is set by other code, and the base drawMe draws nothing
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Elnevo.Graphics;

namespace Elnevo.Scene
{
    // ========================================================================
    public class SceneNode2D
    {
        // --------------------------------------------------------------------
        // Protected Members
        // --------------------------------------------------------------------
        protected SceneNode2D _Parent;
        protected SceneView2D _View;

        protected Vector2 _Position = Vector2.Zero;
        protected float _Rotation = 0;

        /// <summary>
        /// Bounds of this node alone, in local space; LocalAABB merges the children in.
        /// </summary>
        protected AABB2 _AABB = new AABB2(false);

        protected bool _Visible = true;
        protected bool _InView = false; // determined during process run and reset every frame.

        protected List<SceneNode2D> _Children = new List<SceneNode2D>();

        // --------------------------------------------------------------------
        // Constructor / Destructor
        // --------------------------------------------------------------------
        public SceneNode2D(SceneNode2D parent, SceneView2D view)
        {
            _Parent = parent;
            _View = view;
            _Position = Vector2.Zero;
            _Rotation = 0;
            _Visible = true;

            _InView = false;

            // Registering with the parent here means callers need no separate addChild call;
            // addChild then sets _Parent to the same node again.
            if (parent != null)
            {
                parent.addChild(this);
            }
        }
        /// <summary>
        /// Same as the other constructor, but with an initial local position and rotation.
        /// </summary>
        public SceneNode2D(SceneNode2D parent, SceneView2D view, Vector2 pos, float rot)
        {
            _Parent = parent;
            _View = view;
            _Position = pos;
            _Rotation = rot;
            _Visible = true;

            _InView = false;

            if (parent != null)
            {
                parent.addChild(this);
            }
        }
        // --------------------------------------------------------------------
        // Aggregation
        // --------------------------------------------------------------------
        public void addChild(SceneNode2D sceneNode2D)
        {
            // Does not check for duplicates and does not take the node out of a previous parent's
            // list.
            _Children.Add(sceneNode2D);
            sceneNode2D._Parent = this; 
        }
        public void removeChild(SceneNode2D node)
        {
            // The removed node's Parent field keeps pointing at this node.
            if (_Children.Contains(node))
                _Children.Remove(node);
        }
        public void removeAllChildren()
        {
            // Like removeChild, leaves every former child's Parent reference unchanged.
            _Children.Clear();
        }

        // --------------------------------------------------------------------
        // Methods
        // --------------------------------------------------------------------
        public virtual void drawMe(GraphicsDevice device, GameTime time, BasicEffect basicEffect, SceneCamera2D camera)
        {
            // An invisible node hides its whole subtree, because children are reached only through
            // this loop.
            if (!_Visible) return;

            for (int i = 0; i < _Children.Count; ++i)
            {
                // InView is not computed here; a child whose flag is false is skipped together
                // with all its descendants.
                if (_Children[i].InView)
                {
                    _Children[i].drawMe(device, time, basicEffect, camera);
                }
            }
        }

        // --------------------------------------------------------------------
        // Accessors
        // --------------------------------------------------------------------
        public virtual Vector2 Position
        {
            get { return _Position; }
            set { _Position = value; }
        }
        public virtual float Rotation
        {
            get { return _Rotation; }
            set { _Rotation = value; }
        }
        public virtual AABB2 LocalAABB
        {
            get
            {
                // Starts from this node's own box, then grows it by each child's box moved into
                // this node's space by that child's local position and rotation. The recursion
                // visits the whole subtree on every read.
                AABB2 aabb = new AABB2(_AABB);

                for (int i = 0; i < _Children.Count; ++i)
                {
                    aabb.expandToInclude(_Children[i].LocalAABB.translatedAABB(_Children[i].Position, _Children[i].Rotation));
                }

                return aabb;
            }
        }
        public virtual AABB2 WorldAABB
        {
            get
            {
                if (_Parent != null)
                {
                    // The node's own local box is placed first by this node's pose, then by the
                    // parent's world pose.
                    AABB2 aabbLocal1 = LocalAABB.translatedAABB(Position, Rotation);

                    return aabbLocal1.translatedAABB(_Parent.WorldPosition, _Parent.WorldRotation);
                }

                return LocalAABB.translatedAABB(Position, Rotation);
            }
        }
        public virtual Vector2 WorldPosition
        {
            get 
            {
                if (_Parent != null)
                {
                    Vector2 parentPos = Position;
                    // The local offset is turned by the parent's world rotation before it is
                    // added. With zero rotation, a parent at (10, 5) and a child at (2, 3) give
                    // (12, 8).
                    Elnevo.Utilities.MathHelpers.rotateVector(ref parentPos, _Parent.WorldRotation);
                    return _Parent.WorldPosition + parentPos;
                }
                return Position; 
            }
        }
        public virtual float WorldRotation
        {
            get
            {
                // Rotations add up along the chain; for example, a parent at 0.5 and a child at
                // 0.25 give 0.75.
                if (_Parent != null)
                    return _Parent.WorldRotation + Rotation;
                return Rotation;
            }
        }
        public bool Visible
        {
            get { return _Visible; }
            set { _Visible = value; }
        }
        public bool InView
        {
            get { return _InView; }
            set { _InView = value; }
        }
        public List<SceneNode2D> Children
        {
            // Returns the live list, so changes made through it bypass addChild and do not set
            // Parent.
            get { return _Children; }
        }
        public List<SceneNode2D>.Enumerator ChildrenEnumerator
        {
            // A struct enumerator over the live list; changing the list while it is in use makes
            // MoveNext throw.
            get { return _Children.GetEnumerator(); }
        }
        public SceneNode2D Parent
        {
            get { return _Parent; }
        }
        public SceneView2D SceneView
        {
            get { return _View; }
        }
    }
}
