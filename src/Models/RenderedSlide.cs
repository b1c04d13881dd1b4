/*
 * Pairs a rendered slide PNG's path with the slide's width and height.
 */
namespace ValdeVo.Models;

public record RenderedSlide(string PngPath, float SlideWidth, float SlideHeight);
