// Placeholder until the glass art lands: declares the uniform GlassSurface sets and fills the panel's shape with its tint.
shader_type canvas_item;

uniform vec4 tint : source_color;

void fragment() {
	COLOR = vec4(tint.rgb, tint.a * COLOR.a);
}
