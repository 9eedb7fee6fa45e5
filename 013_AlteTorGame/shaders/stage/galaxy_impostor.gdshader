// Placeholder until the stage art lands: declares the uniforms the stage sets (GalaxyRenderer) and draws nothing.
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, shadows_disabled;

uniform sampler2D density;
uniform float brightness;
uniform vec3 cam_ly;
uniform float hole_ly;
uniform float alpha;

void fragment() {
	discard;
}
