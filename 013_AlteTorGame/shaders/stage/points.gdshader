// Placeholder until the stage art lands: declares the uniforms the stage sets (StageWorld, GalaxyRenderer) and draws nothing.
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, shadows_disabled;

uniform float glow;
uniform float px_scale;

void fragment() {
	discard;
}
