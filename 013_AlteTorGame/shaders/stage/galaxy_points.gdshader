// Placeholder until the stage art lands: declares the uniforms the stage sets (GalaxyRenderer) and draws nothing.
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, shadows_disabled;

uniform vec3 cam_ly;
uniform float brightness;
uniform float size_boost;
uniform float px_scale;

void fragment() {
	discard;
}
