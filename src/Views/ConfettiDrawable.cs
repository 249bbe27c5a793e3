/*
 * Animates falling confetti on a MAUI canvas. A list of pieces is seeded in the constructor, moved
 * and culled by Animate, and painted by Draw. Draw stores the canvas size, which Animate uses to
 * remove pieces and AddNewPiece uses to place them. Before the first Draw, new pieces spread
 * across a fallback width of 1000, and with height still zero they are removed once Y exceeds 50.
 */
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;

namespace HydroPal.Views
{
    public class ConfettiDrawable : IDrawable
    {
        private int _width;
        private int _height;
        private readonly int _maxParticles;
        private readonly Random _random = new Random();
        private readonly List<ConfettiPiece> _confettiPieces = new List<ConfettiPiece>();

        private readonly Color[] _colors = new Color[]
        {
            Color.FromArgb("#a864fd"), // PurplePrimaryColor
            Color.FromArgb("#29cdff"), // BluePrimaryColor
            Color.FromArgb("#78ff44"), // GreenPrimaryColor
            Color.FromArgb("#ff718d"), // RedPrimaryColor
            Color.FromArgb("#fdff6a"), // YellowPrimaryColor
            Color.FromArgb("#ffcbf2")  // PinkPrimaryColor
        };

        public bool IsActive { get; set; } = true;

        /// <summary>
        /// maxParticles caps the list size. The constructor seeds Math.Min(30, maxParticles)
        /// pieces, so the default of 100 gives 30, and zero or less gives none.
        /// </summary>
        public ConfettiDrawable(int maxParticles = 100)
        {
            _maxParticles = maxParticles;

            // Start with some confetti pieces
            for (int i = 0; i < Math.Min(30, maxParticles); i++)
            {
                AddNewPiece();
            }
        }

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            // The dirty rectangle is taken as the whole drawing area, and the casts truncate its
            // size to whole numbers.
            _width = (int)dirtyRect.Width;
            _height = (int)dirtyRect.Height;

            foreach (var piece in _confettiPieces)
            {
                try
                {
                    canvas.FillColor = piece.Color;
                    // Saving state here and restoring it after the fill undoes the translate and
                    // rotate, so each piece is placed from the untransformed origin.
                    canvas.SaveState();

                    canvas.Translate(piece.X, piece.Y);
                    canvas.Rotate(piece.Rotation);

                    if (piece.Shape == ConfettiShape.Rectangle)
                    {
                        // The square is centred on the translated origin so that rotation spins it
                        // about its own middle.
                        canvas.FillRectangle(-piece.Size / 2f, -piece.Size / 2f, piece.Size, piece.Size);
                    }
                    else // Circle
                    {
                        canvas.FillCircle(0f, 0f, piece.Size / 2f);
                    }

                    canvas.RestoreState();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error drawing confetti: {ex.Message}");
                }
            }
        }

        public void Animate()
        {
            // Add more pieces randomly
            if (_random.Next(100) < 5 && _confettiPieces.Count < _maxParticles)
            {
                // Next(100) is below 5 for 5 of its 100 values, so each call has about a 5% chance
                // to add a single piece while under the cap.
                AddNewPiece();
            }

            // Move all pieces
            for (int i = _confettiPieces.Count - 1; i >= 0; i--)
            {
                // Iterating backwards lets RemoveAt drop a piece without skipping the one after
                // it.
                var piece = _confettiPieces[i];
                piece.Y += piece.Speed;
                piece.X += piece.HorizontalSpeed;
                piece.Rotation += piece.RotationSpeed;

                // Remove pieces that are off-screen
                if (piece.Y > _height + 50)
                {
                    // The 50-unit margin matches the spawn height of -50.
                    _confettiPieces.RemoveAt(i);
                }
            }
        }

        private void AddNewPiece()
        {
            if (_width <= 0)
                _width = 1000; // Fallback width

            // Random.Next excludes its upper bound, so Size is 8–15, Speed 2–7, HorizontalSpeed
            // -2..2, RotationSpeed -3..3 and Rotation 0–359.
            var piece = new ConfettiPiece
            {
                X = _random.Next(_width),
                Y = -50f,
                Size = _random.Next(8, 16),
                Speed = _random.Next(2, 8),
                HorizontalSpeed = _random.Next(-2, 3),
                Rotation = _random.Next(360),
                RotationSpeed = _random.Next(-3, 4),
                Color = _colors[_random.Next(_colors.Length)],
                Shape = _random.Next(2) == 0 ? ConfettiShape.Rectangle : ConfettiShape.Circle
            };

            _confettiPieces.Add(piece);
        }
    }
}
